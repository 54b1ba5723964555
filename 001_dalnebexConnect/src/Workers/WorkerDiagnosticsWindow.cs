using System.Text.Json;
using dalnebex.Connect.Security;

namespace dalnebex.Connect.Workers;
