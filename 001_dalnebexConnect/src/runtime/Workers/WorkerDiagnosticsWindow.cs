using System.Text.Json;
using dalnebex.Connect.Security;
using dalnebex.Connect.Signals;

namespace dalnebex.Connect.Workers;
