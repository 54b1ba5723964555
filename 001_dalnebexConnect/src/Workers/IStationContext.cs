namespace dalnebex.Connect.Workers;

/// <summary>The station a viewer tab reports from (its <c>seat</c>).</summary>
public interface IStationContext
{
    /// <summary>Seat of the main station.</summary>
    public const string Main = "main";
}
