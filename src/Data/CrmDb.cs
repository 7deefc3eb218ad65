/*
 * Defines the Entity Framework Core model for a multi-workspace CRM and enforces workspace
 * isolation in two places. OnModelCreating declares indexes, keys and cascade deletes. It then
 * gives every entity implementing ITenantOwned a query filter that compares its TenantId with
 * CurrentTenantId, which is read from TenantScope.Current at query time. The two SaveChanges
 * overrides run StampTenant before each save. StampTenant fills a zero TenantId on new rows and
 * rejects writes to another workspace's rows. Both depend on TenantScope.Current being set first:
 * when it is null, reads are unfiltered and new rows left at TenantId 0 cannot be saved.
 */
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;

namespace WaCrm.Api.Data;

public class CrmDb : DbContext
{
    /// <summary>
    /// The provider and connection come only from the options passed in; the context configures
    /// neither itself.
    /// </summary>
    public CrmDb(DbContextOptions<CrmDb> options) : base(options) { }

    /// <summary>
    /// Each set property calls Set&lt;T&gt;() on access instead of holding a field, so all
    /// seventeen sets work against the context's single change tracker.
    /// </summary>
    public DbSet<Tenant> Tenants => Set<Tenant>();
    public DbSet<AppUser> Users => Set<AppUser>();
    public DbSet<WaAccount> Accounts => Set<WaAccount>();
    public DbSet<Contact> Contacts => Set<Contact>();
    public DbSet<Message> Messages => Set<Message>();
    public DbSet<AutoReplyRule> Rules => Set<AutoReplyRule>();
    public DbSet<Document> Documents => Set<Document>();
    public DbSet<FollowUp> FollowUps => Set<FollowUp>();
    public DbSet<Sequence> Sequences => Set<Sequence>();
    public DbSet<SequenceStep> SequenceSteps => Set<SequenceStep>();
    public DbSet<Template> Templates => Set<Template>();
    public DbSet<Broadcast> Broadcasts => Set<Broadcast>();
    public DbSet<BroadcastRecipient> BroadcastRecipients => Set<BroadcastRecipient>();
    public DbSet<Setting> Settings => Set<Setting>();
    public DbSet<ApiKey> ApiKeys => Set<ApiKey>();
    public DbSet<Webhook> Webhooks => Set<Webhook>();
    public DbSet<Activity> Activities => Set<Activity>();

    /// <summary>Current tenant, exposed so query filters close over an instance property, not a var.</summary>
    public long? CurrentTenantId => TenantScope.Current;

    /// <summary>
    /// EF builds the model once per context type, not per instance. The filters therefore read
    /// CurrentTenantId through a reference to the context, and EF turns that reference into a
    /// per-query parameter.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder b)
    {
        // This index is not unique, so two workspaces may share a name.
        b.Entity<Tenant>().HasIndex(x => x.Name);
        // Email is unique across all workspaces, not per workspace. Because AppUser is
        // tenant-owned, a lookup by email while a workspace is set sees only that workspace's
        // users unless filters are ignored.
        b.Entity<AppUser>(e => { e.HasIndex(x => x.Email).IsUnique(); e.HasIndex(x => x.TenantId); });
        // SessionKey is unique across all workspaces, so no two accounts anywhere can share a
        // session folder name.
        b.Entity<WaAccount>(e => { e.HasIndex(x => x.SessionKey).IsUnique(); e.HasIndex(x => x.TenantId); });

        b.Entity<Contact>(e =>
        {
            // Uniqueness is per workspace: the same JID may be a contact in several tenants, but
            // only once within one.
            e.HasIndex(x => new { x.TenantId, x.WaId }).IsUnique();
            // These indexes lead with TenantId, matching the filter's comparison, so per-workspace
            // lookups by phone, external reference, stage or recency can use them.
            e.HasIndex(x => new { x.TenantId, x.Phone });
            e.HasIndex(x => new { x.TenantId, x.ExternalRef });
            e.HasIndex(x => new { x.TenantId, x.Stage });
            e.HasIndex(x => new { x.TenantId, x.LastMessageAt });
            e.HasIndex(x => x.AccountId);
            // This maps to 18 digits with 2 after the point, e.g. 1234.56.
            e.Property(x => x.DealValue).HasPrecision(18, 2);
            // DisplayName is computed in memory and has no column, so LINQ queries sent to the
            // database cannot filter or sort on it.
            e.Ignore(x => x.DisplayName);
        });

        b.Entity<Message>(e =>
        {
            // Unique per workspace, so a second row with the same WhatsApp message id in one
            // workspace is rejected by the database.
            e.HasIndex(x => new { x.TenantId, x.WaMessageId }).IsUnique();
            e.HasIndex(x => new { x.ContactId, x.Timestamp });
            e.HasIndex(x => new { x.TenantId, x.Timestamp });
            // Deleting a contact deletes its messages. Contact has no collection pointing back,
            // which is why WithMany() takes no argument.
            e.HasOne(x => x.Contact).WithMany().HasForeignKey(x => x.ContactId).OnDelete(DeleteBehavior.Cascade);
        });

        b.Entity<FollowUp>(e =>
        {
            // This index leads with Status rather than TenantId, so it serves lookups by status
            // narrowed or ordered by DueAt.
            e.HasIndex(x => new { x.Status, x.DueAt });
            // Follow-ups are removed together with their contact.
            e.HasOne(x => x.Contact).WithMany().HasForeignKey(x => x.ContactId).OnDelete(DeleteBehavior.Cascade);
        });

        // Steps are deleted with their sequence. SequenceStep has no TenantId, so neither the
        // workspace filter nor StampTenant applies to it.
        b.Entity<Sequence>().HasMany(x => x.Steps).WithOne().HasForeignKey(x => x.SequenceId).OnDelete(DeleteBehavior.Cascade);

        b.Entity<BroadcastRecipient>(e =>
        {
            // This index supports finding one broadcast's recipients in a given status, e.g. all
            // pending ones.
            e.HasIndex(x => new { x.BroadcastId, x.Status });
            // Deleting a contact also removes its recipient rows from every broadcast.
            e.HasOne(x => x.Contact).WithMany().HasForeignKey(x => x.ContactId).OnDelete(DeleteBehavior.Cascade);
        });

        // The composite key allows exactly one value per Key per workspace; Setting has no Id
        // column.
        b.Entity<Setting>().HasKey(x => new { x.TenantId, x.Key });
        // Unique across all workspaces, so a given hash matches at most one key row.
        b.Entity<ApiKey>().HasIndex(x => x.KeyHash).IsUnique();
        // This index supports a per-contact timeline ordered by CreatedAt.
        b.Entity<Activity>().HasIndex(x => new { x.ContactId, x.CreatedAt });

        // These eight types get a single-column TenantId index, named through nameof so it follows
        // the interface member.
        foreach (var t in new[] { typeof(AutoReplyRule), typeof(Document), typeof(FollowUp), typeof(Sequence),
                                  typeof(Template), typeof(Broadcast), typeof(Webhook), typeof(Activity) })
            b.Entity(t).HasIndex(nameof(ITenantOwned.TenantId));

        // Every tenant-owned entity is scoped to the current workspace automatically.
        // Tests / admin tooling can still see everything with IgnoreQueryFilters().
        foreach (var t in b.Model.GetEntityTypes().Where(t => typeof(ITenantOwned).IsAssignableFrom(t.ClrType)))
        {
            // Builds e => CurrentTenantId == null || (long?)e.TenantId == CurrentTenantId as an
            // expression tree. A typed lambda cannot be written here because the entity type is
            // only known at runtime.
            var p = Expression.Parameter(t.ClrType, "e");
            // The property is read off Expression.Constant(this), so the filter refers to the
            // context instance rather than a captured value.
            var cur = Expression.Property(
                Expression.Constant(this), nameof(CurrentTenantId));
            // With no current workspace the left side is true and every row passes. With workspace
            // 7, only rows whose TenantId is 7 pass. TenantId is converted to long? so both sides
            // of Equal have the same type.
            var body = Expression.OrElse(
                Expression.Equal(cur, Expression.Constant(null, typeof(long?))),
                Expression.Equal(
                    Expression.Convert(Expression.Property(p, nameof(ITenantOwned.TenantId)), typeof(long?)),
                    cur));
            // The filter applies to every query on the type, including related rows loaded through
            // Include.
            t.SetQueryFilter(Expression.Lambda(body, p));
        }
    }

    // Default the tenant from the current request so every create path is safe.
    public override int SaveChanges(bool acceptAllChangesOnSuccess) { StampTenant(); return base.SaveChanges(acceptAllChangesOnSuccess); }
    /// <summary>
    /// The parameterless SaveChanges and SaveChangesAsync overloads route through these two, so
    /// every save runs StampTenant first. Any exception it throws aborts the save before anything
    /// reaches the database.
    /// </summary>
    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken ct = default) { StampTenant(); return base.SaveChangesAsync(acceptAllChangesOnSuccess, ct); }

    /// <summary>
    /// Walks the tracked tenant-owned entries. Example with current workspace 7: an Added contact
    /// with TenantId 0 becomes 7, and an Added or Modified row with TenantId 9 throws
    /// UnauthorizedAccessException. With no current workspace, an Added row at 0 throws
    /// InvalidOperationException naming its type, and rows with a nonzero TenantId pass unchanged.
    /// Deleted and Unchanged entries are not examined.
    /// </summary>
    private void StampTenant()
    {
        // The value is read once, so every entry in one save is compared against the same
        // workspace.
        long? cur = TenantScope.Current;
        foreach (var e in ChangeTracker.Entries<ITenantOwned>())
        {
            // Zero counts as unset because it is the default for long. A new row with an explicit
            // nonzero TenantId skips stamping and falls through to the ownership check.
            if (e.State == EntityState.Added && e.Entity.TenantId == 0)
                e.Entity.TenantId = cur ?? throw new InvalidOperationException("No workspace set while creating " + e.Entity.GetType().Name);
            else if (cur.HasValue && e.State is EntityState.Modified or EntityState.Added && e.Entity.TenantId != cur.Value)
                throw new UnauthorizedAccessException("Cross-workspace write blocked");
        }
    }
}

// ----------------------------------------------------------------- entities

/// <summary>
/// One WhatsApp number of a workspace.
/// </summary>
public class WaAccount : ITenantOwned
{
    public long Id { get; set; }
    public long TenantId { get; set; }
    /// <summary>
    /// The MaxLength attributes set the column size EF maps for these strings.
    /// </summary>
    [MaxLength(80)] public string Name { get; set; } = "Main number";
    [MaxLength(60)] public string SessionKey { get; set; } = "";   // folder name on disk
    public bool IsDefault { get; set; }
    public bool Enabled { get; set; } = true;
    [MaxLength(32)] public string? Phone { get; set; }             // e.164, filled once paired
    [MaxLength(160)] public string? PushName { get; set; }
    [MaxLength(9)] public string Color { get; set; } = "#128C7E";  // distinguishes tabs at a glance
    public int DailyLimit { get; set; }                            // 0 = unlimited
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? LastReadyAt { get; set; }
}

public class Contact : ITenantOwned
{
    public long Id { get; set; }
    public long TenantId { get; set; }
    public long? AccountId { get; set; }    // which number owns this conversation
    /// <summary>WhatsApp JID, e.g. 14155550123@s.whatsapp.net. Unique per tenant.</summary>
    [MaxLength(80)] public string? WaId { get; set; }
    [MaxLength(32)] public string? Phone { get; set; }
    [MaxLength(160)] public string? Name { get; set; }
    [MaxLength(160)] public string? PushName { get; set; }
    [MaxLength(160)] public string? Email { get; set; }
    [MaxLength(160)] public string? Company { get; set; }
    [MaxLength(40)] public string Stage { get; set; } = Stages.New;
    public decimal? DealValue { get; set; }
    public List<string> Tags { get; set; } = new();   // jsonb
    public string? Notes { get; set; }
    // AI read of this lead: how warm they look, and what to do about them.
    public int? LeadScore { get; set; }
    public string? AiSummary { get; set; }
    public string? AiNextAction { get; set; }
    /// <summary>"Where you heard of us". Free text.</summary>
    [MaxLength(60)] public string? Source { get; set; }
    [MaxLength(120)] public string? ExternalRef { get; set; }  // your own order / ticket id
    public bool IsGroup { get; set; }
    public bool IsBusiness { get; set; }                // set by the contacts sync
    public bool OptOut { get; set; }
    public bool BotPaused { get; set; }                 // human took over
    public DateTime? BotPausedUntil { get; set; }
    [MaxLength(80)] public string? AssignedTo { get; set; }
    public int UnreadCount { get; set; }
    public DateTime? LastMessageAt { get; set; }
    public DateTime? LastInboundAt { get; set; }
    public DateTime? LastOutboundAt { get; set; }
    [MaxLength(300)] public string? LastMessagePreview { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Worked cases: with Name and PushName null and Phone "14155550123", this gives
    /// "+14155550123". With Phone also null it gives WaId, or "Unknown" if WaId is null too.
    /// </summary>
    public string DisplayName => Name ?? PushName ?? (Phone is null ? WaId ?? "Unknown" : "+" + Phone);
}

/// <summary>
/// New is the first of the seven entries in All and the default Stage of a new contact.
/// </summary>
public static class Stages
{
    public const string New = "New";
    public static readonly string[] All =
        { "New", "Contacted", "Interested", "Quoted", "Negotiation", "Won", "Lost" };
}

public class Message : ITenantOwned
{
    public long Id { get; set; }
    public long TenantId { get; set; }
    [MaxLength(160)] public string? WaMessageId { get; set; }
    public long ContactId { get; set; }
    /// <summary>
    /// null! only satisfies nullable checks. The navigation is populated when loaded or assigned,
    /// and ContactId alone is enough to save a row.
    /// </summary>
    public Contact Contact { get; set; } = null!;
    public long? AccountId { get; set; }
    /// <summary>Which teammate sent this, for the shared-inbox audit trail.</summary>
    [MaxLength(32)] public string? AuthorPhone { get; set; }
    [MaxLength(160)] public string? QuotedWaId { get; set; }
    public bool FromMe { get; set; }
    public string Body { get; set; } = "";
    [MaxLength(40)] public string Type { get; set; } = "chat";  // chat|image|video|document|audio|note|reaction
    [MaxLength(400)] public string? MediaPath { get; set; }     // relative to /data/media
    [MaxLength(120)] public string? MimeType { get; set; }
    [MaxLength(260)] public string? FileName { get; set; }
    public bool HasMedia { get; set; }
    /// <summary>Who produced this line: contact | bot | agent | campaign | system.</summary>
    [MaxLength(20)] public string Origin { get; set; } = "contact";
    [MaxLength(20)] public string Status { get; set; } = "sent"; // pending|sent|delivered|read|failed
    public int Ack { get; set; }                                 // 0..4, matches WA receipt levels
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public string? Error { get; set; }
}

public class AutoReplyRule : ITenantOwned
{
    public long Id { get; set; }
    public long TenantId { get; set; }
    [MaxLength(120)] public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public int Priority { get; set; } = 100;      // lower wins
    [MaxLength(20)] public string MatchType { get; set; } = "keyword"; // keyword|contains|exact|regex|always
    public string Keywords { get; set; } = "";    // comma separated
    public string Response { get; set; } = "";
    public long? DocumentId { get; set; }         // optional document to attach
    public bool UseAi { get; set; }
    public string? AiInstruction { get; set; }
    public int CooldownMinutes { get; set; } = 60;
    public bool ReplyInGroups { get; set; }
    /// <summary>What this rule does when it fires, beyond replying. Opt-in per rule.</summary>
    [MaxLength(40)] public string? SetStage { get; set; }      // move the contact here
    [MaxLength(60)] public string? AddTag { get; set; }
    public long? StartSequenceId { get; set; }
    public int Hits { get; set; }
    public DateTime? LastHitAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

public class Document : ITenantOwned
{
    public long Id { get; set; }
    public long TenantId { get; set; }
    [MaxLength(160)] public string Title { get; set; } = "";
    public string? Description { get; set; }
    [MaxLength(260)] public string FileName { get; set; } = "";
    [MaxLength(120)] public string MimeType { get; set; } = "application/octet-stream";
    [MaxLength(400)] public string StoredPath { get; set; } = "";  // relative to /data
    public long Size { get; set; }
    public string? Keywords { get; set; }
    public int SendCount { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>Every row that belongs to one workspace; the query filter and StampTenant key on it.</summary>
public interface ITenantOwned { long TenantId { get; set; } }

/// <summary>One workspace: the desktop edition has exactly one, SaaS one per customer.</summary>
public class Tenant
{
    /// <summary>
    /// Tenant does not implement ITenantOwned, so workspace rows are neither filtered nor stamped.
    /// </summary>
    public long Id { get; set; }
    [MaxLength(160)] public string Name { get; set; } = "";
    [MaxLength(40)] public string Plan { get; set; } = "trial";
    public bool Active { get; set; } = true;
    public int MaxNumbers { get; set; } = 1;
    public int MaxDailyMessages { get; set; } = 1000;
    public DateTime? TrialEndsAt { get; set; }
    public string? Notes { get; set; }
}

public class AppUser : ITenantOwned
{
    public long Id { get; set; }
    public long TenantId { get; set; }
    [MaxLength(160)] public string Email { get; set; } = "";
    [MaxLength(160)] public string Name { get; set; } = "";
    [MaxLength(20)] public string Role { get; set; } = "agent";   // owner|admin|agent
    public string PasswordHash { get; set; } = "";
    public bool IsSuperAdmin { get; set; }
    public bool Active { get; set; } = true;
}

public class FollowUp : ITenantOwned
{
    public long Id { get; set; }
    public long TenantId { get; set; }
    public long ContactId { get; set; }
    public Contact? Contact { get; set; }
    public DateTime DueAt { get; set; }
    public string Message { get; set; } = "";
    public long? DocumentId { get; set; }
    public bool UseAi { get; set; }
    public string? Note { get; set; }
    [MaxLength(20)] public string Status { get; set; } = "pending";  // pending|sent|failed|cancelled
    public bool CancelOnReply { get; set; } = true;
    [MaxLength(20)] public string Origin { get; set; } = "manual";   // manual|sequence|ai|api
    public long? SequenceId { get; set; }
    public int? SequenceStep { get; set; }
    public DateTime? SentAt { get; set; }
    public string? Error { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

public class Sequence : ITenantOwned
{
    public long Id { get; set; }
    public long TenantId { get; set; }
    [MaxLength(120)] public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public bool StopOnReply { get; set; } = true;
    public List<SequenceStep> Steps { get; set; } = new();
}

public class SequenceStep
{
    public long Id { get; set; }
    public long SequenceId { get; set; }
    /// <summary>
    /// Order places the step within its sequence. Since each delay counts from the previous step,
    /// delays of 24 then 48 hours put the second step 72 hours after enrolment.
    /// </summary>
    public int Order { get; set; }
    /// <summary>Hours after the previous step (or enrolment for the first).</summary>
    public double DelayHours { get; set; }
    public string Message { get; set; } = "";
    public long? DocumentId { get; set; }
    public bool UseAi { get; set; }
}

public class Template : ITenantOwned
{
    public long Id { get; set; }
    public long TenantId { get; set; }
    [MaxLength(120)] public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    [MaxLength(60)] public string? Category { get; set; }
    [MaxLength(30)] public string? Shortcut { get; set; }
}

public class Broadcast : ITenantOwned
{
    public long Id { get; set; }
    public long TenantId { get; set; }
    [MaxLength(120)] public string Name { get; set; } = "";
    public string Message { get; set; } = "";
    public long? DocumentId { get; set; }
    [MaxLength(60)] public string? TagFilter { get; set; }
    [MaxLength(40)] public string? StageFilter { get; set; }
    public bool OnlyEngaged { get; set; } = true;
    public long? AccountId { get; set; }
    [MaxLength(20)] public string Status { get; set; } = "draft";   // draft|scheduled|running|paused|done|cancelled
    public int Total { get; set; }
    public int Sent { get; set; }
    public int Failed { get; set; }
    /// <summary>
    /// Pacing defaults are 20 to 60 seconds between sends, batches of 25 with 10-minute pauses, and
    /// a DailyCap of 200.
    /// </summary>
    public int MinDelaySeconds { get; set; } = 20;
    public int MaxDelaySeconds { get; set; } = 60;
    public int BatchSize { get; set; } = 25;
    public int BatchPauseMinutes { get; set; } = 10;
    public int DailyCap { get; set; } = 200;                        // 0 = no cap
    [MaxLength(5)] public string? WindowStart { get; set; }         // HH:mm, workspace time zone
    [MaxLength(5)] public string? WindowEnd { get; set; }
    public DateTime? ScheduledAt { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? NextSendAt { get; set; }
    public DateTime? FinishedAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

public class BroadcastRecipient
{
    /// <summary>
    /// This type is not tenant-owned, so queries on this set are not narrowed by workspace and
    /// StampTenant does not check it.
    /// </summary>
    public long Id { get; set; }
    public long BroadcastId { get; set; }
    public long ContactId { get; set; }
    public Contact Contact { get; set; } = null!;
    [MaxLength(20)] public string Status { get; set; } = "pending";  // pending|sent|failed|skipped
    public DateTime? SentAt { get; set; }
    public string? Error { get; set; }
}

public class Setting : ITenantOwned
{
    public long TenantId { get; set; }
    [MaxLength(60)] public string Key { get; set; } = "";
    public string Value { get; set; } = "";
}

public class ApiKey : ITenantOwned
{
    public long Id { get; set; }
    public long TenantId { get; set; }
    [MaxLength(120)] public string Name { get; set; } = "";
    /// <summary>
    /// 64 characters is exactly a SHA-256 digest in hex: 32 bytes at two digits each.
    /// </summary>
    [MaxLength(64)] public string KeyHash { get; set; } = "";       // sha-256 hex; the raw key is never stored
    public bool Revoked { get; set; }
    public DateTime? LastUsedAt { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

public class Webhook : ITenantOwned
{
    public long Id { get; set; }
    public long TenantId { get; set; }
    [MaxLength(400)] public string Url { get; set; } = "";
    public string Events { get; set; } = "*";                       // "*" or comma separated
    [MaxLength(120)] public string Secret { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public int? LastStatus { get; set; }
    public string? LastError { get; set; }
    public DateTime? LastAt { get; set; }
}

public class Activity : ITenantOwned
{
    public long Id { get; set; }
    public long TenantId { get; set; }
    public long ContactId { get; set; }
    [MaxLength(40)] public string Kind { get; set; } = "";
    public string Text { get; set; } = "";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
