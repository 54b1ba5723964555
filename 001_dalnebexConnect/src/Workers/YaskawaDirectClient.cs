using System.Net.Sockets;
using LicenceStatus = dalnebex.Connect.Licensing.LicenseStatus;
