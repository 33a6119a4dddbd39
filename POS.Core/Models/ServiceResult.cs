namespace POS.Core.Models;

/// <summary>Outcome of a service call: success flag, user-facing message and optional id, text and data.</summary>
public sealed class ServiceResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = "";
    public int? Id { get; init; }
    public string? Text { get; init; }
    public object? Data { get; init; }

    public static ServiceResult Ok(string message, int? id = null, string? text = null, object? data = null)
        => new() { Success = true, Message = message, Id = id, Text = text, Data = data };

    public static ServiceResult Fail(string message, int? id = null, string? text = null)
        => new() { Success = false, Message = message, Id = id, Text = text };
}
