// Stand-in for the licence/SMS/cloud-sync server, for tests and local runs; not the real service.
namespace PosStubs;

public sealed record SmsMessage(int Id, string? Login, string Phone, string Message, string? RefType, string? RefId, DateTime QueuedAt);

/// <summary>In-memory SMS queue; nothing is sent.</summary>
public sealed class SmsQueue
{
    private readonly List<SmsMessage> _messages = new();

    public IReadOnlyList<SmsMessage> Messages
    {
        get { lock (_messages) return _messages.ToList(); }
    }

    public int Add(string? login, string phone, string message, string? refType, string? refId)
    {
        lock (_messages)
        {
            var id = _messages.Count + 1;
            _messages.Add(new SmsMessage(id, login, phone, message, refType, refId, DateTime.UtcNow));
            return id;
        }
    }
}
