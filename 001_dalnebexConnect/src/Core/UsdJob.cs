/*
 * Holds the mutable, lock-guarded state of one USD conversion job. This covers its status,
 * progress, result URL, attribution and error details, plus a cancellation source. Workers call
 * SetPhase and SetProgress as they go, then end the job with Complete or Fail. Readers use
 * Snapshot to get one consistent copy.
 */
using System;
using System.Threading;

namespace dalnebex.Connect.Core;

public sealed class UsdJob
{
	private readonly object _lock = new object();

	private readonly CancellationTokenSource _cancel = new CancellationTokenSource();

	private double _progress;

	private string? _url;

	private SimReadyAttribution? _attribution;

	private string? _error;

	private string? _code;

	private int? _httpCode;

	private DateTime? _completedUtc;

	/// <summary>
	/// Status strings are free-form, but "Completed" and "Error" are the terminal values.
	/// </summary>
	private string _status = "Queued";

	public string JobId { get; }

	public string Dataset { get; }

	public string Commit { get; }

	public string Asset { get; }

	public CancellationToken CancelToken => _cancel.Token;

	/// <summary>
	/// This is set without the lock, apart from the token.
	/// </summary>
	public bool IsCancelled { get; private set; }

	public bool IsTerminal
	{
		get
		{
			lock (_lock)
			{
				string status = _status;
				if (status == "Completed" || status == "Error")
				{
					return true;
				}

				return false;
			}
		}
	}

	public DateTime? CompletedUtc
	{
		get
		{
			lock (_lock)
			{
				return _completedUtc;
			}
		}
	}

	public string? GlbPath { get; private set; }

	public UsdJob(string jobId, string dataset, string commit, string asset)
	{
		JobId = jobId;
		Dataset = dataset;
		Commit = commit;
		Asset = asset;
	}

	public void Cancel()
	{
		IsCancelled = true;
		try
		{
			// Cancelling after the source has been disposed is silently ignored.
			_cancel.Cancel();
		}
		catch (ObjectDisposedException)
		{
		}
	}

	/// <summary>
	/// Once the job is Completed or Error, phase changes are ignored.
	/// </summary>
	public void SetPhase(string status, double progress = 0.0)
	{
		lock (_lock)
		{
			string status2 = _status;
			if (status2 == "Completed" || status2 == "Error")
			{
				return;
			}

			_status = status;
			_progress = progress;
		}
	}

	/// <summary>
	/// Unlike SetPhase, this updates progress even after the job is terminal.
	/// </summary>
	public void SetProgress(double progress)
	{
		lock (_lock)
		{
			_progress = progress;
		}
	}

	/// <summary>
	/// This sets Completed however the job stands, even after Fail, and forces progress to 1.0.
	/// </summary>
	public void Complete(string url, string? glbPath, SimReadyAttribution? attribution)
	{
		lock (_lock)
		{
			_status = "Completed";
			_progress = 1.0;
			_url = url;
			GlbPath = glbPath;
			_attribution = attribution;
			_completedUtc = DateTime.UtcNow;
		}
	}

	/// <summary>
	/// This does nothing if the job already finished, so the first terminal outcome is kept.
	/// </summary>
	public void Fail(int httpCode, string code, string message)
	{
		lock (_lock)
		{
			string status = _status;
			if (status == "Completed" || status == "Error")
			{
				return;
			}

			_status = "Error";
			_httpCode = httpCode;
			_code = code;
			_error = message;
			_completedUtc = DateTime.UtcNow;
		}
	}

	public UsdJobSnapshot Snapshot()
	{
		lock (_lock)
		{
			return new UsdJobSnapshot(_status, _progress, _url, _attribution, _error, _code, _httpCode);
		}
	}
}
