/*
 * Holds an untyped Values payload with optional result code, error code and error description.
 */
using Newtonsoft.Json;
using System.Web;

namespace LORDALIX.DataHistoryProvider
{
    public class cDataHistoryCustomJsonMeasure
    {
        public object Values;
        /// <summary>
        /// Null means unset, which is distinct from a code of zero.
        /// </summary>
        public int? ResultCode = null;
        public int? ErrorCode = null;
        public string ErrorDescription = null; 
    }
}
