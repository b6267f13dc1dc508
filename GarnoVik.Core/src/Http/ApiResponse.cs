/*
 * A handler's success result. Envelope builds the shared {code, message, data} object, turning a
 * null message into "" and null data into JSON null. Ok() with no argument carries an empty
 * object.
 */
using Newtonsoft.Json.Linq;

namespace GarnoVik.Core
{
    /// <summary>处理器的成功结果；服务端写成 {code:"OK", message:"", data}。</summary>
    public sealed class ApiResponse
    {
        private ApiResponse(JToken data) { Data = data; }

        public JToken Data { get; }

        public static ApiResponse Ok() { return new ApiResponse(new JObject()); }

        public static ApiResponse Ok(JToken data) { return new ApiResponse(data); }

        /// <summary>统一响应信封 {code, message, data}。</summary>
        public static JObject Envelope(string code, string message, JToken data)
        {
            return new JObject { ["code"] = code, ["message"] = message ?? "", ["data"] = data ?? JValue.CreateNull() };
        }
    }
}
