/*
 * A business error carrying an HTTP status, a machine-readable code and a user message. Each
 * factory fixes one pair: 400 BAD_REQUEST, 404 NOT_FOUND, 409 CONFLICT, 423 LOCKED and 403
 * NO_PERMISSION, the last with a fixed message.
 */
using System;

namespace GarnoVik.Core
{
    /// <summary>业务错误：HTTP 状态 + 错误码 + 给用户看的消息，服务端写成错误信封。</summary>
    public class ApiException : Exception
    {
        public ApiException(int status, string code, string message) : base(message)
        {
            Status = status;
            Code = code;
        }

        public int Status { get; }
        public string Code { get; }

        public static ApiException BadRequest(string message) { return new ApiException(400, "BAD_REQUEST", message); }

        public static ApiException NotFound(string message) { return new ApiException(404, "NOT_FOUND", message); }

        public static ApiException Conflict(string message) { return new ApiException(409, "CONFLICT", message); }

        public static ApiException Locked(string message) { return new ApiException(423, "LOCKED", message); }

        public static ApiException NoPermission() { return new ApiException(403, "NO_PERMISSION", "没有权限"); }
    }
}
