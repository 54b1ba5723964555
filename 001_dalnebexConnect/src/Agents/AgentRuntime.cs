/*
 * Declares the outcome of trying to start an agent run: a status, the run record if one exists,
 * and an optional error.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using dalnebex.Connect.Core;
using dalnebex.Connect.Diagnosis;

namespace dalnebex.Connect.Agents;

public sealed record AgentRunStartResult(AgentRunStartStatus Status, AgentRunRecord? Run, string? Error = null);
