/*
 * A single-value record holding the DocsMounted flag.
 */
namespace dalnebex.Connect.Core;

public sealed record DevProxyReservations(bool DocsMounted);
