namespace dalnebex.Connect
{
    public partial class Program
    {
        /// <summary>
        /// Scheme of the Bridge Origins the operator may pair: only TLS origins, whose host the OS
        /// certificate store has authenticated.
        /// </summary>
        internal const string PairableOriginPrefix = "https";
    }
}
