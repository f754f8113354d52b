using LORDALIX.Logging;
using LORDALIX.XML;
using LORDALIX.Security;
using System.Reflection;
using System.Net.Http;
using static LORDALIX.FASD.Base.AppSettings;
using LORDALIX.Internet;
using Newtonsoft.Json.Linq;
using LORDALIX.FASD.Base;
using SysaRo.HistoryDB;
using Newtonsoft.Json;
using System.Dynamic;
using LORDALIX.Converter;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Cryptography.X509Certificates;
using F4SD_Cockpit_Server;
using SysaRo;
using SysaRo.DataSources;
using System.Security.Cryptography;

namespace LORDALIX.DataHistoryProvider.Base.Modules.Citrix
{
	#region Module
	public partial class cDataHistoryCollectorCitrix : cDataHistoryCollectorModule, ISearchResultRelationProvider
	{

	}
	#endregion Module
}
