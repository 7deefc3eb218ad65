namespace WaCrm.Api.Api;

/// <summary>Client → server request to start WhatsApp pairing, with an optional phone number.</summary>
public record StartWaRequest(string? PairPhone);

/// <summary>Create/update contact.</summary>
public record ContactInput(string Name, string Phone, string? Email, string? Company,
    string? Stage, List<string>? Tags, decimal? DealValue, string? Notes, string? Source,
    string? ExternalRef, bool? OptOut, string? AssignedTo);

/// <summary>Send a WhatsApp text reply in a conversation, optionally quoting a message.</summary>
public record SendTextInput(string Text, string? QuotedWaId);

/// <summary>
/// Carries only an optional caption; the document itself is not part of this record.
/// </summary>
public record SendDocInput(string? Caption);

public record DraftInput(string? Instruction);        // optional extra direction for a drafted reply
public record RewriteInput(string Text, string Instruction);  // rewrite text per an instruction
public record BotInput(bool Paused);                          // toggle auto-reply for a conversation

/// <summary>
/// DocumentId, Message and UseAi are all optional here, so this shape alone does not require any
/// content for the follow-up; CancelOnReply is nullable, so omitting it differs from false.
/// </summary>
public record FollowUpInput(long ContactId, DateTime DueAt, string? Message,
    long? DocumentId, bool UseAi, string? Note, bool? CancelOnReply);
