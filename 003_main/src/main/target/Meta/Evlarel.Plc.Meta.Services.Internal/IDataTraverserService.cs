using System.Collections.Generic;
using Evlarel.Base.Rsc.Commons.Services;
using Evlarel.Plc.Commons.Meta;

namespace Evlarel.Plc.Meta.Services.Internal {

	#region InterfaceDefinitions
	/// <summary>
	/// Interface to enable finding instances (GDS variables) by their type or by a list of filters.
	/// This could be used by static determined runtime apps using a generated code from meta layer to implement an automatic data trace app.
	/// </summary>
    [RscService("Evlarel")]
	public interface IDataTraverserService
        {
		/// <summary>
		/// Any of the given type names matches; each returned instance path is at most 512 chars.
		/// </summary>
		[RscMethod(1)]
		[return: MaxStringSize(512)]
		IEnumerator<string> FindInstancesByTypename([MaxStringSize(512)]string[] typeNames, bool useBackgroundDomain);

		/// <summary>
		/// Same DataFilter as IDataBrowserService.Find, but yields only instance paths, not
		/// DataInfo.
		/// </summary>
		[RscMethod(2)]
		[return: MaxStringSize(512)]
		IEnumerator<string> FindInstancesByFilter(DataFilter filter, bool useBackgroundDomain);

        }

	#endregion //InterfaceDefinitions

	}
