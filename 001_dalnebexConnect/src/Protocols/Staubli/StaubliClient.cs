/*
 * Wraps one UnderAutomation StaubliController that every method shares. Connect registers the
 * library license and then opens a SOAP-only connection, with the pre-connect ping and file access
 * turned off. The read methods then return joint positions, the physical I/O list, I/O values, and
 * whether any VAL application is running. Dispose disconnects that same controller.
 */
using System;
using System.Linq;
using UnderAutomation.Staubli;
using UnderAutomation.Staubli.Soap.Data;

namespace dalnebex.Connect.Protocols.Staubli;

/// <summary>Physical I/O as listed by the controller.</summary>
internal sealed record StaubliPhysicalIo(string Name, string TypeStr);

internal sealed class StaubliClient : IStaubliClient
{
	public string LicenseState => StaubliController.LicenseInfo.State.ToString();

	public void Connect(Config.StaubliSettings settings)
	{
		Protocols.UnderAutomation.UnderAutomationLicense.RegisterStaubli();
		try
		{
			_controller.Connect(CreateParameters(settings));
		}
		catch (global::UnderAutomation.Staubli.License.InvalidLicenseException)
		{
			// A license rejection reaches callers as an InvalidOperationException, not as the
			// library's exception type.
			throw new InvalidOperationException("UnderAutomation Staubli license rejected");
		}
	}

	internal static ConnectionParameters CreateParameters(Config.StaubliSettings settings) => new()
	{
		Address = settings.Address,
		PingBeforeConnect = false,
		Soap =
		{
			Enable = true,
			Port = settings.Port,
			User = settings.Username,
			Password = settings.Password
		},
		File = { Enable = false }
	};

	public double[] ReadJointRadians(int robotIndex)
	{
		return _controller.Soap.GetCurrentJointPosition(robotIndex);
	}

	public StaubliPhysicalIo[] GetAllPhysicalIos() =>
		_controller.Soap.GetAllPhysicalIos()
			.Select(io => new StaubliPhysicalIo(io.Name, io.TypeStr)).ToArray();

	public double[] ReadIos(string[] names)
	{
		var ios = _controller.Soap.ReadIos(names);
		// If any single I/O reports a State other than NoError, the whole read fails, so callers
		// never receive partial values.
		if (ios.Any(io => io.State != PhysicalIoError.NoError))
			throw new System.IO.IOException("at least one indirect address has an invalid position or data type");
		return ios.Select(io => io.Value).ToArray();
	}

	public bool ReadRunning()
	{
		// Returns true when at least one VAL application reports IsRunning; an empty application
		// list gives false.
		return _controller.Soap.GetValApplications().Any(application => application.IsRunning);
	}

	public void Dispose()
	{
		_controller.Disconnect();
	}

	private readonly StaubliController _controller = new();
}
