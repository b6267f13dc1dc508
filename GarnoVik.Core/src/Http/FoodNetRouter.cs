namespace GarnoVik.Core.Http;

/// <summary>处理器委托：接收请求与上下文，产出响应。</summary>
public delegate ApiResponse ApiHandler(ApiRequest req, ApiContext ctx);
