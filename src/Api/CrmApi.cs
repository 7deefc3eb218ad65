/*
 * Registers the CRM's HTTP endpoints under one "/api" route group: a dashboard that aggregates
 * contacts, messages and analytics, plus contact CRUD, CSV import and export, chat history,
 * outbound sending through the outbox, media and document storage, and the rules, follow-ups,
 * sequences, templates, broadcasts, settings, API keys and webhooks. Every handler gets its
 * database context and services by injection per request and keeps no state between calls. Writes
 * happen in the handler, and events go out afterwards through the webhook service or notifier.
 * Shared helpers such as NormalizeStage, StrategyLabel, MatchRule, Copy and the phone and channel
 * normalizers belong to the other part of this partial class.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using WaCrm.Api.Data;
using WaCrm.Api.Engine;
using WaCrm.Api.Services;

namespace WaCrm.Api.Api;

public static partial class CrmApi
{
    /// <summary>
    /// Called once at startup. Each MapGet, MapPost, MapPut and MapDelete below adds one route to
    /// the shared group, so every path it takes is relative to "/api".
    /// </summary>
    public static void Map(WebApplication app)
    {
        // The group adds only the "/api" prefix; each route sets its own handler and parameters.
        var api = app.MapGroup("/api");

        // ---------- Numbers (channel registry) ----------
        NumbersApi.Map(api);

        // Every "today" figure here uses the UTC calendar day, so the counts reset at UTC
        // midnight, not local midnight.
        api.MapGet("/dashboard", async (CrmDb db, SettingsService settings) =>
        {
            // All contacts are loaded into memory once. Active leads, the queue, strategy groups,
            // daily "gerada" counts and the funnel are all computed from this one list.
            var contacts   = await db.Contacts.AsNoTracking().ToListAsync();
            var todayUtc   = DateTime.UtcNow.Date;
            // A lead counts as active when its status is neither closed_won nor closed_lost and
            // its last message arrived today (UTC).
            var activeLeads = contacts.Count(c => c.Status is not ("closed_won" or "closed_lost")
                                      && c.LastMessageAt >= todayUtc);
            // Sent and failed together cover every outbound message created today, because one
            // requires Status != "failed" and the other Status == "failed".
            var sentToday   = await db.Messages.CountAsync(m => m.Direction == "out"
                                      && m.Status != "failed" && m.CreatedAt >= todayUtc);
            var failedToday = await db.Messages.CountAsync(m => m.Direction == "out"
                                      && m.Status == "failed" && m.CreatedAt >= todayUtc);
            // Counts messages from the "ai" or "bot" source in either direction.
            var aiToday     = await db.Messages.CountAsync(m => (m.Source == "ai" || m.Source == "bot")
                                      && m.CreatedAt >= todayUtc);
            var tickets     = await db.Analytics.CountAsync(a => a.Kind == "ticket.created"
                                      && a.CreatedAt >= todayUtc);
            var purchases   = await db.Analytics.CountAsync(a => a.Kind == "purchase"
                                      && a.CreatedAt >= todayUtc);
            // The sum is cast to decimal? so that an empty set gives null, which becomes 0m,
            // rather than a failed sum.
            var revenueToday = await db.Analytics.Where(a => a.Kind == "purchase"
                                      && a.CreatedAt >= todayUtc)
                                      .Select(a => a.Value)
                                      .SumAsync(v => (decimal?)v) ?? 0m;
            var revenueTotal = await db.Analytics.Where(a => a.Kind == "purchase")
                                      .Select(a => a.Value)
                                      .SumAsync(v => (decimal?)v) ?? 0m;

            // A contact is waiting when its last message is newer than the last time its chat was
            // opened. A contact that was never opened compares against DateTime.MinValue, so any
            // message makes it waiting. Waiting contacts are grouped by normalized stage, largest
            // group first.
            var queueItems = contacts
                .Where(c => c.LastMessageAt > (c.LastOpenedAt ?? DateTime.MinValue))
                .GroupBy(c => NormalizeStage(c.Stage))
                .Select(g => new { label = g.Key, value = g.Count() })
                .OrderByDescending(x => x.value)
                .ToList();

            // "conversion" is the average LastScore of each strategy group, rounded to a whole
            // number; it is not a ratio. For example, scores 40, 55 and 70 give 55.
            var strategyItems = contacts.GroupBy(c => c.Strategy)
                .Select(g => new
                {
                    label = StrategyLabel(g.Key),
                    value = g.Count(),
                    conversion = g.Any() ? Math.Round((decimal)g.Average(c => c.LastScore), 0) : 0m,
                })
                .OrderByDescending(x => x.value)
                .ToList();

            // Only seven days of messages, today and the six before it, are grouped on the
            // database by calendar day and direction. The grouped rows are also returned unchanged
            // as "daily".
            var queueRows = await db.Messages.AsNoTracking()
                .Where(m => m.CreatedAt >= todayUtc.AddDays(-6))
                .GroupBy(m => new { Day = m.CreatedAt.Date, Inbound = m.Direction == "in" })
                .Select(g => new { day = g.Key.Day, inbound = g.Key.Inbound, count = g.Count() })
                .ToListAsync();
            // Always builds exactly seven entries, oldest first. A day with no messages still
            // appears with zeros, because counts are looked up in queueRows rather than taken from
            // the grouping.
            IEnumerable<object> days = Enumerable.Range(0, 7)
                .Select(i => todayUtc.AddDays(-6 + i))
                .Select(day =>
                {
                    var entrada = queueRows.Where(x => x.day == day && x.inbound).Sum(x => x.count);
                    var saida = queueRows.Where(x => x.day == day && !x.inbound).Sum(x => x.count);
                    // "gerada" counts contacts created on that day that are waiting for a reply
                    // right now, so the figure for a past day can change later once those chats
                    // are opened.
                    var gerada = contacts.Count(c =>
                        c.CreatedAt >= day && c.CreatedAt < day.AddDays(1) && c.LastMessageAt > (c.LastOpenedAt ?? DateTime.MinValue));
                    // The label is the pt-BR short weekday name with any trailing period removed
                    // and the letters upper-cased.
                    return new
                    {
                        label = day.ToString("ddd", System.Globalization.CultureInfo.GetCultureInfo("pt-BR")).TrimEnd('.').ToUpperInvariant(),
                        entrada,
                        saida,
                        gerada,
                    };
                })
                .ToList();

            // Floored at 1 so that an empty contact table gives 0% everywhere instead of dividing
            // by zero.
            var total = Math.Max(1, contacts.Count);
            // Each stage is a percentage of all contacts, rounded and clamped to 0–100. For
            // example, 12 waiting contacts out of 48 give 25. The revenue entry differs: it is
            // today's revenue as a share of all-time revenue, so 50 today out of 200 total gives
            // 25.
            IEnumerable<object> funnel = new object[]
            {
                new
                {
                    // 100.0 * total / total makes this first stage 100 whenever there is at least
                    // one contact, and also when there are none, because total is then 1.
                    label = "Mensagens entregues",
                    detail = $"{total} clientes / leads",
                    pct = Math.Clamp((int)Math.Round(100.0 * total / total), 0, 100),
                    tone = "andamento",
                },
                new
                {
                    label = "Clientes solicitando atendimento",
                    detail = $"{contacts.Count(c => c.LastMessageAt > (c.LastOpenedAt ?? DateTime.MinValue))} pessoas",
                    pct = Math.Clamp((int)Math.Round(100.0 * contacts.Count(c => c.LastMessageAt > (c.LastOpenedAt ?? DateTime.MinValue)) / total), 0, 100),
                    tone = "sucesso",
                },
                new
                {
                    label = "Comerciais encerrados com sucesso",
                    detail = $"{contacts.Count(c => c.Status == "closed_won")} encerrados",
                    pct = Math.Clamp((int)Math.Round(100.0 * contacts.Count(c => c.Status == "closed_won") / total), 0, 100),
                    tone = "sucesso",
                },
                new
                {
                    label = "Clientes de chatbot",
                    detail = $"{contacts.Count(c => c.Strategy == "chatbot")} clientes",
                    pct = Math.Clamp((int)Math.Round(100.0 * contacts.Count(c => c.Strategy == "chatbot") / total), 0, 100),
                    tone = "sucesso",
                },
                new
                {
                    label = "Respondidos pela inteligencia artificial",
                    detail = $"{contacts.Count(c => c.Strategy == "ia")} clientes em modo IA",
                    pct = Math.Clamp((int)Math.Round(100.0 * contacts.Count(c => c.Strategy == "ia") / total), 0, 100),
                    tone = "andamento",
                },
                new
                {
                    label = "Faturamento gerado",
                    detail = $"R$ {revenueTotal:0.##}",
                    pct = Math.Clamp((int)Math.Round(revenueTotal <= 0 ? 0m : 100m * revenueToday / revenueTotal), 0, 100),
                    tone = "sucesso",
                },
            };

            // The response is an anonymous object serialized as JSON. "queueChart" is the
            // seven-day series built above; "daily" holds the raw grouped rows.
            return new
            {
                activeLeads,
                sentToday,
                failedToday,
                aiToday,
                tickets,
                purchases,
                totalContacts = contacts.Count,
                revenueToday,
                revenueTotal,
                strategy = strategyItems,
                daily = queueRows,
                queue = queueItems,
                funnel,
                queueChart = days,
            };
        });

        // Every filter is optional and is added to the query only when supplied. "assigned" takes
        // precedence, and "accountId" is used only when "assigned" is absent. "before" is a
        // contact id cursor, not a timestamp.
        api.MapGet("/contacts", async (CrmDb db, string? status, string? strategy, string? q, string? tag, int? assigned, int? accountId, string? sort, long? before) =>
        {
            // Filters are composed on an IQueryable, so they all run as a single database query.
            var query = db.Contacts.AsNoTracking().AsQueryable();
            if (!string.IsNullOrWhiteSpace(status)) query = query.Where(c => c.Status == status);
            if (!string.IsNullOrWhiteSpace(strategy)) query = query.Where(c => c.Strategy == strategy);
            if (assigned.HasValue) query = query.Where(c => c.AssignedAccountId == assigned);
            else if (accountId.HasValue) query = query.Where(c => c.AssignedAccountId == accountId);
            // Matched as a whole entry of the comma-separated list, so "vip" doesn't match "vip2".
            if (!string.IsNullOrWhiteSpace(tag)) query = query.Where(c => ("," + c.Tags.Replace(", ", ",") + ",").Contains("," + tag.Trim() + ","));
            if (!string.IsNullOrWhiteSpace(q))
            {
                // Name matching ignores case. The phone is matched against the same lower-cased
                // term, which only matters when the term contains letters.
                var term = q.Trim().ToLower();
                query = query.Where(c => c.Name.ToLower().Contains(term) || c.Phone.Contains(term));
            }
            // An unknown or missing sort value falls to the default arm: newest LastMessageAt
            // first, with Id breaking ties.
            var sortMode = (sort ?? "recent").Trim().ToLower();
            IQueryable<Contact> orderedQuery = sortMode switch
            {
                "unread" => query.OrderByDescending(c => c.LastMessageAt > (c.LastOpenedAt ?? DateTime.MinValue))
                    .ThenByDescending(c => c.LastMessageAt),
                "priority" => query.OrderByDescending(c => c.Priority == "high")
                    .ThenByDescending(c => c.Priority == "medium")
                    .ThenByDescending(c => c.LastMessageAt),
                "curve_a" => query.OrderByDescending(c => c.CurveAbc == "A")
                    .ThenByDescending(c => c.LastMessageAt),
                "curve_b" => query.OrderByDescending(c => c.CurveAbc == "B")
                    .ThenByDescending(c => c.LastMessageAt),
                "curve_c" => query.OrderByDescending(c => c.CurveAbc == "C")
                    .ThenByDescending(c => c.LastMessageAt),
                "progress" => query.OrderByDescending(c => c.Stage == "Em andamento")
                    .ThenByDescending(c => c.LastMessageAt),
                "closed" => query.OrderByDescending(c => c.Stage == "Encerrado")
                    .ThenByDescending(c => c.LastMessageAt),
                "stage" => query.OrderBy(c => c.Stage)
                    .ThenByDescending(c => c.LastMessageAt),
                _ => query.OrderByDescending(c => c.LastMessageAt).ThenByDescending(c => c.Id),
            };
            // The page size is fixed, and no query parameter changes it.
            const int PageSize = 50;
            // The cursor is the last contact of the previous page, found in the chosen sort order,
            // so the next page starts right after it whatever the sort.
            if (before.HasValue)
            {
                // All ids in sort order are read so the cursor's position can be found. If the id
                // is not in the filtered list, IndexOf returns -1, the skip is 0 and paging starts
                // again from the first row.
                var ids = await orderedQuery.Select(c => c.Id).ToListAsync();
                orderedQuery = orderedQuery.Skip(ids.IndexOf(before.Value) + 1);
            }
            var q2 = orderedQuery.Take(PageSize);
            IEnumerable<object> list = await q2.ToListAsync();
            // The count runs on the query after the cursor skip is applied, so with a cursor it
            // counts only the rows after that contact, not the whole filtered set.
            return new { total = await orderedQuery.CountAsync(), list };
        });
        // FindAsync looks up the primary key and returns the tracked entity when the context
        // already holds it.
        api.MapGet("/contacts/{id:long}", async (long id, CrmDb db) =>
            await db.Contacts.FindAsync(id) is { } c ? Results.Ok(c) : Results.NotFound());
        // Creates a contact from optional input. Missing text fields become empty strings, the
        // strategy defaults to chatbot, and the stage goes through NormalizeStage.
        api.MapPost("/contacts", async (ContactInput inp, CrmDb db, SettingsService settings, WebhookService hooks) =>
        {
            var settingsData = await settings.Get();
            var normalizedPhone = string.IsNullOrWhiteSpace(inp.Phone) ? "" : inp.Phone.Trim();
            var jid = string.IsNullOrWhiteSpace(inp.Jid)
                ? (string.IsNullOrWhiteSpace(normalizedPhone)
                    ? $"manual-{Guid.NewGuid():N}@instagram"
                    : normalizedPhone.All(char.IsDigit) ? $"{normalizedPhone}@s.whatsapp.net" : $"{normalizedPhone}@{"instagram"}")
                : inp.Jid.Trim();
            // The channel falls back to the active channel in settings. Any value other than
            // whatsapp or instagram, including an empty setting, is forced to whatsapp.
            var chatChannel = string.IsNullOrWhiteSpace(inp.ChatChannel) ? settingsData.ActiveChannel : inp.ChatChannel!.Trim().ToLowerInvariant();
            if (chatChannel != "whatsapp" && chatChannel != "instagram") chatChannel = "whatsapp";
            var c = new Contact
            {
                Jid = jid,
                Name = inp.Name?.Trim() ?? "",
                Phone = normalizedPhone,
                Source = chatChannel,
                ChatChannel = chatChannel,
                Strategy = inp.Strategy ?? CrmStrategies.Chatbot,
                Stage = NormalizeStage(inp.Stage),
                Score = inp.Score ?? 0,
                Tags = inp.Tags ?? "",
                CompanyName = inp.CompanyName ?? "",
                Segment = inp.Segment ?? "",
                Cnpj = inp.Cnpj ?? "",
                Email = inp.Email ?? "",
                Website = inp.Website ?? "",
                Notes = inp.Notes ?? "",
                OwnerName = inp.OwnerName ?? "",
            };
            db.Contacts.Add(c);
            // Saving first gives the contact its database Id, which the webhook payload and the
            // Location header both need.
            await db.SaveChangesAsync();
            // The webhook call is started but not awaited, so its outcome does not delay or change
            // the 201 response.
            _ = hooks.Emit(WebhookService.ContactCreated, new { id = c.Id, name = c.Name, jid = c.Jid });
            return Results.Created($"/api/contacts/{c.Id}", c);
        });
        // A partial update: each field is changed only when the input carries a non-null value, so
        // a missing property leaves the stored value as it is.
        api.MapPut("/contacts/{id:long}", async (long id, ContactInput inp, CrmDb db, SettingsService settings, WebhookService hooks, Notifier notifier) =>
        {
            var c = await db.Contacts.FindAsync(id);
            if (c is null) return Results.NotFound();
            // The stage and assignee are captured before any field changes so the webhook and the
            // notification can tell whether they actually changed.
            var wasStage = c.Stage;
            var assignedChanged = inp.AssignedAccountId is not null && c.AssignedAccountId != inp.AssignedAccountId;
            var previousAssignee = c.AssignedAccountId;
            if (inp.Name is not null) c.Name = inp.Name;
            if (inp.Phone is not null) c.Phone = inp.Phone.Trim();
            if (inp.Strategy is not null) c.Strategy = inp.Strategy;
            if (inp.Stage is not null) c.Stage = NormalizeStage(inp.Stage);
            if (inp.Score is not null) c.Score = inp.Score.Value;
            if (inp.Notes is not null) c.Notes = inp.Notes;
            if (inp.Priority is not null) c.Priority = inp.Priority;
            // Sending 0 for a team or account clears the assignment to null; any other number sets
            // it.
            if (inp.AssignedTeamId is not null) c.AssignedTeamId = inp.AssignedTeamId == 0 ? null : inp.AssignedTeamId;
            if (inp.AssignedAccountId is not null) c.AssignedAccountId = inp.AssignedAccountId == 0 ? null : inp.AssignedAccountId;
            if (inp.CompanyName is not null) c.CompanyName = inp.CompanyName;
            if (inp.Segment is not null) c.Segment = inp.Segment;
            if (inp.Cnpj is not null) c.Cnpj = inp.Cnpj;
            if (inp.Email is not null) c.Email = inp.Email;
            if (inp.Website is not null) c.Website = inp.Website;
            if (inp.OwnerName is not null) c.OwnerName = inp.OwnerName;
            if (inp.ProductInterest is not null) c.ProductInterest = inp.ProductInterest;
            if (inp.BudgetRange is not null) c.BudgetRange = inp.BudgetRange;
            if (inp.Icp is not null) c.Icp = inp.Icp;
            if (inp.AdContext is not null) c.AdContext = inp.AdContext;
            if (inp.BotEnabled is not null) c.BotEnabled = inp.BotEnabled.Value;
            if (inp.HandoffMode is not null) c.HandoffMode = inp.HandoffMode;
            if (inp.EscalationReason is not null) c.EscalationReason = inp.EscalationReason;
            await db.SaveChangesAsync();
            // The stage webhook fires only when the normalized stage differs from the stored one,
            // and it is not awaited.
            if (c.Stage != wasStage)
                _ = hooks.Emit(WebhookService.AnyStageChanged, new { id = c.Id, stage = c.Stage, company = c.CompanyName });
            // The assignment notice is sent only for a real new assignee. It is skipped when the
            // id is unchanged and when the input cleared the assignment with 0.
            if (assignedChanged && c.AssignedAccountId is not null && c.AssignedAccountId != previousAssignee)
            {
                notifier.ContactAssigned(c.Id, c.AssignedAccountId.Value, c.Name);
                // Unlike the stage webhook, this one is awaited before the response is returned.
                await hooks.Emit(WebhookService.ContactAssigned, new { id = c.Id, accountId = c.AssignedAccountId.Value, name = c.Name });
            }
            return Results.Ok(c);
        });
        api.MapDelete("/contacts/{id:long}", async (long id, CrmDb db) =>
        {
            // Messages are deleted before the contact. Both are bulk deletes that bypass change
            // tracking, and the 404 depends only on whether a contact row was removed.
            await db.Messages.Where(m => m.ContactId == id).ExecuteDeleteAsync();
            var deleted = await db.Contacts.Where(c => c.Id == id).ExecuteDeleteAsync();
            return deleted == 0 ? Results.NotFound() : Results.NoContent();
        });
        api.MapPost("/contacts/{id:long}/bot", async (long id, BotInput inp, CrmDb db, Notifier notifier) =>
        {
            var c = await db.Contacts.FindAsync(id);
            if (c is null) return Results.NotFound();
            c.BotEnabled = inp.Enabled;
            // Turning the bot on also resets handoff to "ai_auto" and clears the escalation
            // reason. Turning it off changes only BotEnabled.
            if (inp.Enabled)
            {
                c.HandoffMode = "ai_auto";
                c.EscalationReason = "";
            }
            await db.SaveChangesAsync();
            // Pushes a contact snapshot to connected clients after the save, so they see the
            // committed state.
            notifier.Emit(new { type = "contact", id = c.Id, status = c.Status, stage = c.Stage, score = c.Score, owner = c.OwnerName, at = DateTime.UtcNow });
            return Results.Ok(c);
        });
        api.MapPost("/contacts/{id:long}/analyze", async (long id, AutomationService automation) => await automation.AnalyzeLead(id));
        // Returns at most the 100 newest activity entries for the contact, newest first.
        api.MapGet("/contacts/{id:long}/activity", async (long id, CrmDb db) =>
            await db.Activities.AsNoTracking().Where(a => a.ContactId == id).OrderByDescending(a => a.CreatedAt).Take(100).ToListAsync());

        // Tag counts are built in memory from every contact's comma-separated Tags. Entries are
        // trimmed, blanks are dropped, and the most used tag comes first.
        api.MapGet("/tags", async (CrmDb db) =>
        {
            var tags = await db.Contacts.AsNoTracking().Select(c => c.Tags).ToListAsync();
            return tags.SelectMany(t => t.Split(',')).Select(t => t.Trim())
                .Where(t => t.Length > 0).GroupBy(t => t).Select(g => new { tag = g.Key, count = g.Count() })
                .OrderByDescending(x => x.count);
        });
        api.MapGet("/stages", () => CrmStages.All);
        // Bulk CSV-style import. Each row is a dictionary keyed by Portuguese column headers, and
        // rows are only created; existing contacts are never changed. The result reports the
        // created and skipped counts.
        api.MapPost("/contacts/import", async (ImportInput inp, CrmDb db, SettingsService settings) =>
        {
            var settingsData = await settings.Get();
            // Two duplicate guards are built: the set of existing Jids, and a set of
            // "channel:phone-key" strings taken from contacts that have a channel. New rows are
            // added to both as they are created, so duplicates within the same file are caught
            // too.
            var existing = await db.Contacts.Select(c => c.Jid).ToHashSetAsync();
            var existingKeys = (await db.Contacts.AsNoTracking().ToListAsync())
                .Where(c => !string.IsNullOrWhiteSpace(c.ChatChannel))
                .Select(c => $"{NormalizeChannelValue(c.ChatChannel, settingsData.ActiveChannel)}:{NormalizePhoneKey(c.Phone)}")
                .ToHashSet();
            // The counters live in a JsonObject that is returned as-is. Each update reads the
            // value as int, adds one and stores it back.
            var stats = new System.Text.Json.Nodes.JsonObject { ["created"] = 0, ["updated"] = 0, ["skipped"] = 0 };
            // Every imported contact gets the channel from settings, which defaults to whatsapp
            // when blank. Values in the rows cannot choose the channel.
            var importChannel = string.IsNullOrWhiteSpace(settingsData.ActiveChannel) ? "whatsapp" : settingsData.ActiveChannel.Trim().ToLowerInvariant();
            foreach (var row in inp.Rows ?? [])
            {
                // Rows without a "Telefone" column, or whose value has no digits, are counted as
                // skipped.
                if (!row.TryGetValue("Telefone", out var telRaw)) { stats["skipped"] = (int)stats["skipped"]! + 1; continue; }
                // All non-digit characters are removed, so "(11) 99999-0000" becomes
                // "11999990000".
                var tel = new string((telRaw ?? "").Where(char.IsDigit).ToArray());
                if (tel.Length == 0) { stats["skipped"] = (int)stats["skipped"]! + 1; continue; }
                var key = $"{importChannel}:{NormalizePhoneKey(tel)}";
                if (existingKeys.Contains(key)) { stats["skipped"] = (int)stats["skipped"]! + 1; continue; }
                var jid = tel.Length > 12 ? $"{tel}@s.whatsapp.net" : $"{(tel.StartsWith("55") ? tel : "55" + tel)}@s.whatsapp.net";
                // On instagram the Jid is rebuilt from the phone key, and the Jid set check is
                // skipped; only the channel:phone key guards against duplicates.
                if (importChannel == "instagram") jid = $"{NormalizePhoneKey(tel)}@instagram";
                else if (existing.Contains(jid)) { stats["skipped"] = (int)stats["skipped"]! + 1; continue; }
                // Missing columns and null values both come back as an empty string, so every
                // optional field below is at worst empty.
                static string Get(IReadOnlyDictionary<string, string?> r, string k) => r.TryGetValue(k, out var v) ? (v ?? "").Trim() : "";
                var c = new Contact
                {
                    Jid = jid, Name = row.TryGetValue("Nome", out var n) ? (n ?? "").Trim() : "",
                    Phone = tel, Source = "csv", ChatChannel = importChannel,
                    Strategy = CrmStrategies.Chatbot, Stage = CrmStages.Start,
                    Tags = Get(row, "Etiquetas"), CompanyName = Get(row, "Empresa"),
                    Segment = Get(row, "Segmento"), Cnpj = Get(row, "CNPJ"),
                    Email = Get(row, "Email"), Website = Get(row, "Site"),
                    Notes = Get(row, "Observações"), OwnerName = Get(row, "Responsável"),
                    ProductInterest = Get(row, "Interesse/Produto"), BudgetRange = Get(row, "Orçamento"),
                    Icp = Get(row, "ICP"), AdContext = Get(row, "Anúncio"),
                };
                // Only the exact text "Inteligência" maps to "ia"; any other non-empty value maps
                // to "chatbot".
                if (!string.IsNullOrEmpty(Get(row, "Estratégia")))
                    c.Strategy = Get(row, "Estratégia") == "Inteligência" ? "ia" : "chatbot";
                if (!string.IsNullOrEmpty(Get(row, "Estágio"))) c.Stage = NormalizeStage(Get(row, "Estágio"));
                db.Contacts.Add(c);
                existingKeys.Add(key);
                if (importChannel == "whatsapp") existing.Add(jid);
                stats["created"] = (int)stats["created"]! + 1;
            }
            // One save at the end inserts every new row together. A failure there saves none of
            // them.
            await db.SaveChangesAsync();
            return Results.Ok(stats);
        });
        api.MapGet("/contacts/export", async (CrmDb db) =>
        {
            // Rows are written oldest first and all contacts are loaded into memory.
            var contacts = await db.Contacts.AsNoTracking().OrderBy(c => c.CreatedAt).ToListAsync();
            var columns = new[] { "Nome", "Telefone", "Estratégia", "Estágio", "Tags", "Score",
                "Empresa", "Segmento", "CNPJ", "Email", "Site", "Endereço", "Cidade", "Estado",
                "Faturamento", "Funcionários", "Lead CRM", "Valor estimado", "Responsável pelo lead",
                "Interesse/Produto", "Orçamento", "ICP", "Anúncio", "Observações", "Criado em" };
            // The first line holds the headers. Its column order must match the order of values
            // written for each contact below.
            var lines = new List<string> { string.Join(",", columns) };
            foreach (var c in contacts)
            {
                // Wraps each value in double quotes and doubles any inner quote, so commas and
                // quotes inside a field stay in one column.
                static string Esc(string? v) => "\"" + (v ?? "").Replace("\"", "\"\"") + "\"";
                // Strategy, stage label and score are written without quotes, while every other
                // field goes through Esc.
                lines.Add(string.Join(",", Esc(c.Name), Esc(c.Phone),
                    c.Strategy == "ia" ? "Inteligência" : "Chatbot",
                    CrmStages.Affiliate(c.Stage),
                    Esc(c.Tags), c.Score, Esc(c.CompanyName), Esc(c.Segment), Esc(c.Cnpj),
                    Esc(c.Email), Esc(c.Website), Esc(c.Address), Esc(c.City), Esc(c.State),
                    Esc(c.Revenue), Esc(c.Employees), Esc(c.LeadRef), Esc(c.DealValue), Esc(c.OwnerName),
                    Esc(c.ProductInterest), Esc(c.BudgetRange), Esc(c.Icp), Esc(c.AdContext),
                    Esc(c.Notes), Esc(c.CreatedAt.ToString("o"))));
            }
            // Lines are joined with "\n" and the text is encoded as UTF-8 without a byte-order
            // mark.
            var csv = string.Join("\n", lines);
            return Results.File(System.Text.Encoding.UTF8.GetBytes(csv), "text/csv", "instamsg-contacts.csv");
        });

        api.MapGet("/contacts/{id:long}/messages", async (long id, CrmDb db, long? before, int? take) =>
        {
            // `take` defaults to 60.
            // Pagination is opt-in: if `before` is set, return OLDER rows
            // ending here ascending; otherwise return the newest `take` rows
            // descending then flipped, so the first paint is also
            // "most-recent window in order".
            var n = Math.Clamp(take ?? 60, 1, 200);
            // With a cursor, only messages whose Id is below it are read, newest first, limited to
            // n, then reversed. The client gets the page just older than what it already holds, in
            // chronological order.
            if (before is { } b)
            {
                var rows = await db.Messages.AsNoTracking().Where(m => m.ContactId == id && m.Id < b).OrderByDescending(m => m.Id).Take(n).ToListAsync();
                rows.Reverse();
                return (IEnumerable<object>)rows;
            }
            // Message Id is used as the time order on both paths, not CreatedAt.
            var last = await db.Messages.AsNoTracking().Where(m => m.ContactId == id).OrderByDescending(m => m.Id).Take(n).ToListAsync();
            last.Reverse();
            return (IEnumerable<object>)last;
        });
        // Pull older history for this chat from WhatsApp.
        api.MapPost("/contacts/{id:long}/load-history", async (long id, CrmDb db, EngineManager engine, SettingsService settings) =>
        {
            // The request window ends at the oldest stored message, or at now when the chat has
            // none, and reaches back one day.
            var contact = await db.Contacts.FindAsync(id);
            if (contact is null) return Results.NotFound();
            var jid = contact.Jid;

            var oldest = await db.Messages.Where(m => m.ContactId == id).OrderBy(m => m.CreatedAt).FirstOrDefaultAsync();
            // CreatedAt is marked as UTC before conversion so the Unix milliseconds are not
            // shifted by the server's time zone.
            long anchorMs = oldest is null
                ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                : new DateTimeOffset(DateTime.SpecifyKind(oldest.CreatedAt, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
            const long day = 24L * 60 * 60 * 1000;

            var inserted = 0;
            var list = new List<object>();

            // Only text messages of type "received_message" with a known sender are kept. Senders
            // that IsLid recognizes are skipped. Each kept event adds one object to the list and
            // one to "inserted".
            void Ingest(System.Text.Json.Nodes.JsonNode? root, string selfE164)
            {
                foreach (var ev in Engine.EngineJson.EventsOf(root))
                {
                    if (ev.Type != "received_message") continue;
                    if (ev.SenderE164 is null || ev.TextBuffer is null || EngineManager.IsLid(ev.SenderE164)) continue;
                    bool fromMe = ev.PayloadIsFromMe == true;
                    list.Add(new
                    {
                        phone = ev.SenderE164,
                        text = ev.TextBuffer,
                        fromMe,
                        messageID = ev.DataMessageId ?? ev.InnerMessageId,
                        timestampMs = ev.DataTimestampMs,
                    });
                    inserted++;
                }
            }

            // 1st try: date-ranged window (anchored at the oldest local message).
            var resp = await engine.ReceivingMessages(new { filterPhoneOrGroupId = jid, startTimestampMs = anchorMs - day, endTimestampMs = anchorMs, count = 50 });
            Ingest(resp, "");

            // Fallback: a time-agnostic pull of the most-recent window, only
            // when the first call returned nothing.
            if (inserted == 0)
            {
                var fallback = await engine.ReceivingMessages(new { filterPhoneOrGroupId = jid, count = 50 });
                Ingest(fallback, (await settings.Get()).PhoneE164);
            }

            await db.SaveChangesAsync();
            return Results.Ok(new { inserted });
        });

        // Text sending is handed to the outbox. The reply reports its queue outcome, with the
        // status enum name lower-cased.
        api.MapPost("/contacts/{id:long}/messages", async (long id, SendTextInput inp, OutboxService outbox) =>
        {
            var r = await outbox.Enqueue(id, "text", inp.Text ?? "");
            return (object)new { requeued = r.Requeued, simulated = r.Simulated, status = r.Status.ToString().ToLower() };
        });
        // Accepts a multipart upload with a "file" part and an optional "caption" field. Without a
        // form or file it returns 400 before reading anything else.
        api.MapPost("/contacts/{id:long}/files", async (long id, HttpRequest req, OutboxService outbox) =>
        {
            if (!req.HasFormContentType) return Results.BadRequest(new { error = "multipart esperado" });
            var form = await req.ReadFormAsync();
            var file = form.Files.GetFile("file"); if (file is null) return Results.BadRequest(new { error = "sem arquivo" });
            // The whole upload is copied into memory before it is queued, so the file size
            // directly sets the memory used per request.
            using var ms = new MemoryStream(); await file.CopyToAsync(ms);
            var r = await outbox.Enqueue(id, "file", form["caption"].ToString(), ms.ToArray(), file.FileName, file.ContentType);
            return (IResult)Results.Ok(new { requeued = r.Requeued, simulated = r.Simulated, status = r.Status.ToString().ToLower() });
        }).DisableAntiforgery();
        api.MapPost("/contacts/{id:long}/documents/{docId:long}", async (long id, long docId, SendDocInput inp, OutboxService outbox) =>
        {
            var r = await outbox.Enqueue(id, "document", inp.Text ?? "", documentId: docId);
            return (object)new { requeued = r.Requeued, simulated = r.Simulated, status = r.Status.ToString().ToLower() };
        });
        // Marks a chat read: the engine is told first, then every unread inbound message becomes
        // "read" and LastOpenedAt is stamped, which clears the contact from the dashboard's
        // waiting count. If the engine call throws, none of the local changes are saved.
        api.MapPost("/contacts/{id:long}/read", async (long id, CrmDb db, EngineManager engine, Notifier notifier) =>
        {
            var contact = await db.Contacts.FindAsync(id);
            if (contact is null) return Results.NotFound();
            var unread = await db.Messages.Where(m => m.ContactId == id && m.Direction == "in" && m.Status == "unread").ToListAsync();
            var result = await engine.MarkChatRead(contact.Jid);
            foreach (var m in unread) m.Status = "read";
            contact.LastOpenedAt = DateTime.UtcNow;
            await db.SaveChangesAsync();
            // Tells connected clients to refresh the chat list after the save.
            notifier.ChatsInvalidated(id);
            return Results.Ok(new { ok = true, result });
        });
        // Returns a suggested reply without sending it. "sent" is always false here; the direction
        // defaults to "reply".
        api.MapPost("/contacts/{id:long}/ai-draft", async (long id, DraftInput inp, CrmDb db, AiService ai) =>
        {
            if (await db.Contacts.FindAsync(id) is null) return Results.NotFound();
            var draft = await ai.Suggest(id, inp.Direction ?? "reply");
            return Results.Ok(new { draft = draft.Reply, originalDraft = draft.OriginalReply, meta = draft.Meta, sent = false });
        });
        // Unlike ai-draft, this delegates the whole reply to AutomationService, which takes the
        // input and returns its own result object.
        api.MapPost("/contacts/{id:long}/ai-reply", async (long id, DraftInput inp, CrmDb db, AutomationService automation, SettingsService settings) =>
        {
            var result = await automation.ApplyAiReply(id, inp);
            return Results.Ok(result);
        });
        api.MapPost("/ai/rewrite", async (RewriteInput inp, AiService ai) =>
            new { text = await ai.Rewrite(inp.Text ?? "", inp.Instructions ?? "", inp.ContactId) });

        // MediaUrl holds one of several tagged forms. "s3|<key>" is read from object storage.
        // "b64|<length>" is downloaded from the engine with the given length. "loc|a|b" or
        // "loc|a|b|c" passes those parts to the engine download. Anything else, or an empty
        // download, gives 404.
        api.MapGet("/messages/{id:long}/media", async (long id, CrmDb db, StorageService storage, EngineManager engine) =>
        {
            var m = await db.Messages.AsNoTracking().FirstOrDefaultAsync(m => m.Id == id && m.MediaUrl != null);
            if (m?.MediaUrl is null) return Results.NotFound();
            if (m.MediaUrl.StartsWith("s3|"))
            {
                var key = m.MediaUrl[3..];
                var bytes = storage.DownloadS3(key);
                return bytes is null ? Results.NotFound() : Results.File(bytes, storage.GuessContentType(key));
            }
            byte[]? media = null;
            // A "b64|" value whose length does not parse as an int goes to the 404 path.
            if (m.MediaUrl.StartsWith("b64|") && int.TryParse(m.MediaUrl[4..], out var len))
                media = await engine.DownloadMedia(m.EngineMessageID, m.MediaKey, null, null, null, len) as byte[];
            else if (m.MediaUrl.StartsWith("loc|"))
            {
                var bits = m.MediaUrl[4..].Split('|');
                // A "loc|" value needs at least two parts after the prefix; the third one is
                // optional.
                media = await engine.DownloadMedia(m.EngineMessageID, m.MediaKey, bits[0], bits[1], bits.Length > 2 ? bits[2] : null) as byte[];
            }
            return media is { Length: > 0 } ? Results.File(media, m.MimeType ?? "application/octet-stream") : Results.NotFound();
        });

        // Rules are listed highest Priority first, the order used by the rule test below.
        api.MapGet("/rules", async (CrmDb db) => await db.Rules.AsNoTracking().OrderByDescending(r => r.Priority).ToListAsync());
        api.MapPost("/rules", async (AutoReplyRule r, CrmDb db) => { db.Rules.Add(r); await db.SaveChangesAsync(); return r; });
        // Copies the posted rule's fields onto the stored one, keeping its Id.
        api.MapPut("/rules/{id:long}", async (long id, AutoReplyRule input, CrmDb db) =>
        {
            var r = await db.Rules.FindAsync(id); if (r is null) return Results.NotFound();
            Copy(input, r); await db.SaveChangesAsync(); return Results.Ok(r);
        });
        api.MapDelete("/rules/{id:long}", async (long id, CrmDb db) =>
            await db.Rules.Where(r => r.Id == id).ExecuteDeleteAsync() == 0 ? Results.NotFound() : Results.NoContent());
        api.MapPost("/rules/test", async (RuleTestInput inp, CrmDb db, SettingsService settings) =>
        {
            var s = await settings.Get();
            // Only enabled rules are loaded, whatever the global auto-reply switch says.
            var rules = await db.Rules.AsNoTracking().Where(r => r.Enabled).OrderByDescending(r => r.Priority).ToListAsync();
            // The text is lower-cased before matching, and the global bot switch is passed along
            // so the result can report whether auto-reply is on.
            var m = MatchRule((inp.Text ?? "").ToLowerInvariant(), s.BotEnabled, rules);
            return new { fallback = m.fallback, rule = m.match, reply = m.reply, enabled = m.enabled };
        });

        // The projection leaves the file bytes out, so the list never loads document contents.
        api.MapGet("/documents", async (CrmDb db) => await db.Documents.AsNoTracking().Select(d => new Document { Id = d.Id, Name = d.Name, FileName = d.FileName, MimeType = d.MimeType, Size = d.Size, CreatedAt = d.CreatedAt }).ToListAsync());
        api.MapPost("/documents", async (HttpRequest req, CrmDb db, StorageService storage) =>
        {
            if (!req.HasFormContentType) return Results.BadRequest(new { error = "multipart esperado" });
            var form = await req.ReadFormAsync();
            var file = form.Files.GetFile("file"); if (file is null) return Results.BadRequest(new { error = "sem arquivo" });
            using var ms = new MemoryStream(); await file.CopyToAsync(ms);
            var doc = new Document
            {
                Name = form["name"].ToString() is { Length: > 0 } n ? n : (Path.GetFileNameWithoutExtension(file.FileName) is { Length: > 0 } b ? b : file.FileName),
                FileName = string.IsNullOrEmpty(file.FileName) ? "documento" : file.FileName,
                MimeType = string.IsNullOrEmpty(file.ContentType) ? "application/octet-stream" : file.ContentType,
                Size = file.Length, Data = ms.ToArray(),
            };
            // The object is put into storage before the database row is saved.
            await storage.PutS3(doc);
            db.Documents.Add(doc);
            await db.SaveChangesAsync();
            // The response leaves out the file bytes by returning data as null.
            return Results.Created($"/api/documents/{doc.Id}", new { doc.Id, doc.Name, doc.FileName, doc.MimeType, doc.Size, doc.CreatedAt, data = (byte[]?)null });
        }).DisableAntiforgery();
        api.MapPut("/documents/{id:long}", async (long id, Document input, CrmDb db) =>
        {
            var d = await db.Documents.FindAsync(id); if (d is null) return Results.NotFound();
            // Only the name can be edited here; a null name becomes an empty string.
            d.Name = input.Name?.Trim() ?? ""; await db.SaveChangesAsync(); return Results.Ok(d);
        });
        api.MapDelete("/documents/{id:long}", async (long id, CrmDb db, StorageService storage) =>
        {
            var d = await db.Documents.FindAsync(id); if (d is null) return Results.NotFound();
            // The storage object is removed before the database row.
            storage.DeleteS3(d); db.Documents.Remove(d); await db.SaveChangesAsync(); return Results.NoContent();
        });
        api.MapGet("/documents/{id:long}/file", async (long id, bool? download, CrmDb db, StorageService storage) =>
        {
            var d = await db.Documents.FindAsync(id); if (d is null) return Results.NotFound();
            var bytes = await storage.Bytes(d); if (bytes is null) return Results.NotFound();
            // Passing a file name makes the response an attachment download. It is passed when
            // download=true is asked for or when ShowsInline rejects the MIME type; otherwise the
            // file is served inline.
            return Results.File(bytes, d.MimeType, download is true || !ShowsInline(d.MimeType) ? d.FileName : null);
        });

        api.MapGet("/followups", async (CrmDb db, string? status, long? contactId) =>
        {
            // Cancelled follow-ups are always excluded. "pending" means not yet dispatched and
            // with no errors; "dispatched" means sent but not completed; "failed" means the error
            // count has reached the limit. Any other status applies no extra filter.
            var q = db.FollowUps.Where(f => f.CancelledAt == null);
            if (status is "pending") q = q.Where(f => f.DispatchedAt == null && f.ErrorCount == 0);
            else if (status is "dispatched") q = q.Where(f => f.DispatchedAt != null && f.CompletedAt == null);
            else if (status is "failed") q = q.Where(f => f.ErrorCount >= FollowUps.MaxErrors);
            if (contactId is { } c) q = q.Where(f => f.ContactId == c);
            // At most 200 rows, latest due date first. The contact's name and phone are fetched by
            // subqueries inside the same database query.
            var rows = await q.OrderByDescending(f => f.DueAt).Take(200).Select(f => new
            {
                f.Id, f.ContactId, target = (object)new { type = f.KindType, value = f.KindValue }, f.DueAt,
                f.Message, f.CreatedBy,
                recurring = f.RecurringIntervalMs > 0,
                private_ = f.IsPrivate,
                contactName = db.Contacts.Where(x => x.Id == f.ContactId).Select(x => x.Name).FirstOrDefault(),
                contactPhone = db.Contacts.Where(x => x.Id == f.ContactId).Select(x => x.Phone).FirstOrDefault(),
                recurring_interval_ms = f.RecurringIntervalMs, recurring_count = f.RecurringCount,
                max_count = f.MaxCount, dispatched_at = f.DispatchedAt,
                error_count = f.ErrorCount, last_error = f.LastError,
                created_at = f.CreatedAt,
            }).ToListAsync();
            return rows.AsEnumerable();
        });

        api.MapPost("/followups", async (FollowUpInput inp, CrmDb db) =>
        {
            // A missing contact id becomes 0. HasTarget decides whether that id or the kind value
            // is enough for a recipient.
            var contactId = inp.contactId ?? 0;
            var msg = inp.message?.Trim() ?? "";

            long dueMs;
            // A recognized preset wins over an explicit dueAt and is added to the current UTC
            // time. dueAt must parse as a date, with its offset applied. Without either, the
            // request is rejected before anything else is checked.
            if (inp.preset is { } preset && FollowUps.ResolvePreset(preset) is { } p)
                dueMs = DateTimeOffset.UtcNow.Add(p.delta).ToUnixTimeMilliseconds();
            else if (inp.dueAt is { } iso && DateTimeOffset.TryParse(iso, out var parsed))
                dueMs = parsed.ToUnixTimeMilliseconds();
            else
                return Results.BadRequest(new { detail = "Escolha quando o follow-up deve disparar." });

            if (!FollowUps.HasTarget(contactId, inp.kind?.value)) return Results.BadRequest(new { detail = "Escolha o lead que irá receber esse follow-up." });
            if (!FollowUps.HasContent(msg)) return Results.BadRequest(new { detail = "Informa a mensagem do follow-up." });

            var fup = new FollowUp
            {
                ContactId = contactId,
                KindType = inp.kind?.type is "jid" ? "jid" : "phone",
                KindValue = inp.kind?.value?.Trim() ?? "",
                DueAt = DateTimeOffset.FromUnixTimeMilliseconds(dueMs).UtcDateTime,
                Message = msg,
                CreatedBy = inp.createdByAccountId,
                RecurringIntervalMs = inp.repeatMs ?? 0,
                MaxCount = inp.maxCount ?? 0,
            };
            db.FollowUps.Add(fup);
            await db.SaveChangesAsync();
            return Results.Created($"/api/followups/{fup.Id}", fup);
        });

        api.MapPut("/followups/{id:long}", async (long id, FollowUpInput inp, CrmDb db) =>
        {
            // Cancelled follow-ups cannot be edited, so they return 404 the same way missing ones
            // do.
            var fup = await db.FollowUps.FirstOrDefaultAsync(f => f.Id == id && f.CancelledAt == null);
            if (fup is null) return Results.NotFound(new { detail = "follow-up não encontrado." });
            var contactId = inp.contactId ?? fup.ContactId;
            var msg = inp.message?.Trim() ?? "";
            // The due time must be sent again on every update. Message and target are replaced
            // only when the new values pass the same checks used on create; otherwise the stored
            // ones are kept.
            long dueMs;
            if (inp.preset is { } preset && FollowUps.ResolvePreset(preset) is { } p)
                dueMs = DateTimeOffset.UtcNow.Add(p.delta).ToUnixTimeMilliseconds();
            else if (inp.dueAt is { } iso && DateTimeOffset.TryParse(iso, out var parsed))
                dueMs = parsed.ToUnixTimeMilliseconds();
            else
                return Results.BadRequest(new { detail = "Escolha quando o follow-up deve disparar." });
            fup.DueAt = DateTimeOffset.FromUnixTimeMilliseconds(dueMs).UtcDateTime;
            if (FollowUps.HasContent(msg)) fup.Message = msg;
            if (FollowUps.HasTarget(contactId, inp.kind?.value))
            {
                fup.ContactId = contactId;
                fup.KindType = inp.kind?.type is "jid" ? "jid" : "phone";
                fup.KindValue = inp.kind?.value?.Trim() ?? "";
            }
            fup.RecurringIntervalMs = inp.repeatMs ?? fup.RecurringIntervalMs;
            fup.MaxCount = inp.maxCount ?? fup.MaxCount;
            await db.SaveChangesAsync();
            return Results.NoContent();
        });

        api.MapPost("/followups/{id:long}/cancel", async (long id, CrmDb db) =>
        {
            var fup = await db.FollowUps.FirstOrDefaultAsync(f => f.Id == id);
            if (fup is null) return Results.NotFound(new { detail = "follow-up não encontrado." });
            // Cancelling only stamps the time, so the row stays and the list hides it.
            fup.CancelledAt = DateTime.UtcNow;
            await db.SaveChangesAsync();
            return Results.NoContent();
        });

        api.MapPost("/followups/{id:long}/send-now", async (long id, CrmDb db) =>
        {
            // Only a follow-up not yet dispatched and with no errors can be moved forward. Moving
            // its due time to now leaves the actual sending to whatever processes due follow-ups.
            var fup = await db.FollowUps.FirstOrDefaultAsync(f => f.Id == id && f.DispatchedAt == null && f.ErrorCount == 0);
            if (fup is null) return Results.NotFound(new { detail = "follow-up não encontrado." });
            fup.DueAt = DateTime.UtcNow;
            await db.SaveChangesAsync();
            return Results.NoContent();
        });

        // ---------- /api/sequences ----------
        api.MapGet("/sequences", async (CrmDb db) =>
            await db.Sequences.AsNoTracking().OrderBy(s => s.Id).ToListAsync());
        api.MapPost("/sequences", async (Sequence body, CrmDb db) =>
        {
            // Validation runs before the Id and timestamps are reset, so a posted Id is ignored
            // and a new row is always inserted.
            await Sequences.Validate(db, body);
            body.Id = 0;
            body.CreatedAt = DateTime.UtcNow; body.UpdatedAt = DateTime.UtcNow;
            db.Sequences.Add(body);
            await db.SaveChangesAsync();
            return body;
        });
        api.MapPut("/sequences/{id:long}", async (long id, Sequence body, CrmDb db) =>
        {
            var cur = await db.Sequences.FirstOrDefaultAsync(s => s.Id == id);
            if (cur is null) return Results.NotFound();
            await Sequences.Validate(db, body);
            // Every editable field is replaced, including ones the body leaves at their defaults,
            // so callers must send the full sequence.
            cur.Name = body.Name; cur.Enabled = body.Enabled; cur.Tags = body.Tags;
            cur.Steps = body.Steps; cur.MaxPerDay = body.MaxPerDay; cur.MaxPerWeek = body.MaxPerWeek;
            cur.SendWindowStartMin = body.SendWindowStartMin; cur.SendWindowEndMin = body.SendWindowEndMin;
            cur.SendWindowDays = body.SendWindowDays; cur.StopOnReply = body.StopOnReply;
            cur.AssignTo = body.AssignTo; cur.UpdatedAt = DateTime.UtcNow;
            await db.SaveChangesAsync();
            return Results.NoContent();
        });
        api.MapDelete("/sequences/{id:long}", async (long id, CrmDb db) =>
        {
            var n = await db.Sequences.Where(s => s.Id == id).ExecuteDeleteAsync();
            return n == 0 ? Results.NotFound() : Results.NoContent();
        });

        // Contacts are enrolled one by one through Sequences.Enrol, and only the "ok" results are
        // counted. A missing or disabled sequence gives { added = 0 }, not 404.
        api.MapPost("/sequences/{id:long}/enroll", async (long id, EnrollInput body, CrmDb db) =>
        {
            var seq = await db.Sequences.FirstOrDefaultAsync(s => s.Id == id);
            if (seq is null || !seq.Enabled) return new { added = 0 };
            // Active and paused enrolments count toward the cap, which is checked once before the
            // loop.
            var count = await db.Enrolments.CountAsync(e => e.SequenceId == id && (e.Status == "active" || e.Status == "paused"));
            if (count >= Sequences.MaxActivePerSequence) return new { added = 0 };
            var targets = body.contactIds ?? [];
            var added = 0;
            foreach (var cid in targets)
            {
                var result = await Sequences.Enrol(db, id, cid);
                if (result == "ok") added++;
            }
            return new { added };
        });

        // ---------- /api/templates ----------
        api.MapGet("/templates", async (CrmDb db) =>
            await db.Templates.AsNoTracking().OrderBy(t => t.Scope == "global" ? 0 : 1).ThenBy(t => t.Name).ToListAsync());
        api.MapPost("/templates", async (Template body, CrmDb db) =>
        {
            body.Id = 0;
            body.CreatedAt = DateTime.UtcNow; body.UpdatedAt = DateTime.UtcNow;
            // Any scope other than global or personal becomes personal, and an empty media string
            // is stored as null.
            if (body.Scope is not "global" and not "personal") body.Scope = "personal";
            if (string.IsNullOrEmpty(body.Media)) body.Media = null;
            db.Templates.Add(body);
            await db.SaveChangesAsync();
            return body;
        });
        api.MapPut("/templates/{id:long}", async (long id, Template body, CrmDb db) =>
        {
            var cur = await db.Templates.FirstOrDefaultAsync(t => t.Id == id);
            if (cur is null) return Results.NotFound();
            cur.Name = body.Name; cur.Content = body.Content;
            // Empty category and color keep their current values, and an invalid scope keeps the
            // stored one. Name and content are always replaced.
            if (body.Category.Length > 0) cur.Category = body.Category;
            if (body.Color.Length > 0) cur.Color = body.Color;
            if (body.Scope is "global" or "personal") cur.Scope = body.Scope;
            cur.Media = string.IsNullOrEmpty(body.Media) ? null : body.Media;
            cur.UpdatedAt = DateTime.UtcNow;
            await db.SaveChangesAsync();
            return Results.NoContent();
        });
        api.MapDelete("/templates/{id:long}", async (long id, CrmDb db) =>
        {
            var n = await db.Templates.Where(t => t.Id == id).ExecuteDeleteAsync();
            return n == 0 ? Results.NotFound() : Results.NoContent();
        });

        // ---------- /api/broadcasts ----------
        api.MapGet("/broadcasts", async (CrmDb db) => await db.Broadcasts.AsNoTracking().OrderByDescending(b => b.CreatedAt).ToListAsync());
        api.MapPost("/broadcasts/preview", async (BroadcastInput inp, CrmDb db) =>
        {
            // Only contacts that have not opted out, are not on the do-not-contact list and are
            // not deleted are considered. The source falls back from "source" to "kind" to "csv".
            var contacts = await db.Contacts.AsNoTracking().Where(c => c.ConsentOptOut == false && c.DncAt == null && c.DeletedAt == null).Select(c => new { c.Id, c.ChatChannel, c.Tags }).ToListAsync();
            var total = Broadcasts.AudienceOf(contacts, inp.source ?? inp.kind ?? "csv", inp.audience, inp.tag, inp.file_contacts);
            return new { recipientCount = total };
        });
        api.MapPost("/broadcasts", async (BroadcastInput inp, CrmDb db) =>
        {
            // Parsed with its offset and stored as UTC, as follow-up times are.
            DateTimeOffset scheduledAt = default;
            // A scheduled time that is present but fails to parse returns 400. A missing one
            // leaves the broadcast unscheduled.
            if (inp.scheduled_at is not null && !DateTimeOffset.TryParse(inp.scheduled_at, out scheduledAt))
                return Results.BadRequest(new { detail = "Data de agendamento inválida." });
            var b = new Broadcast
            {
                Name = inp.name ?? "Disparo sem nome",
                Type = inp.type == "chatbot" ? "chatbot" : (inp.kind == "crm" ? "crm" : "csv"),
                Target = JsonNode(new
                {
                    source = inp.source ?? inp.kind ?? "csv",
                    audience = inp.audience ?? "all",
                    tag = inp.tag,
                    botId = inp.botId,
                    contacts = inp.file_contacts,
                }),
                Payload = JsonNode(new
                {
                    templateId = inp.templateId,
                    content = inp.content,
                    folderPath = inp.folderPath,
                }),
                ScheduledAt = inp.scheduled_at is not null ? scheduledAt.UtcDateTime : null,
                DelayMinMs = (int)(inp.delayMinMs ?? 8000),
                DelayMaxMs = (int)(inp.delayMaxMs ?? 12000),
                PauseEvery = (int)(inp.pauseEvery ?? 20),
                PauseMs = (int)(inp.pauseMs ?? 60000),
                SendWindow = inp.inWindow == true || inp.windowStartMin is not null || inp.windowEndMin is not null
                    ? JsonNode(new { start = inp.windowStartMin ?? 540, end = inp.windowEndMin ?? 1140, inWindow = true })
                    : null,
                CreatedBy = inp.createdByAccountId,
            };
            // The recipient count is figured the same way as in the preview, and every new
            // broadcast starts as a draft.
            var contacts = await db.Contacts.AsNoTracking().Where(c => c.ConsentOptOut == false && c.DncAt == null && c.DeletedAt == null).Select(c => new { c.Id, c.ChatChannel, c.Tags }).ToListAsync();
            var total = Broadcasts.AudienceOf(contacts, inp.source ?? inp.kind ?? "csv", inp.audience, inp.tag, inp.file_contacts);
            b.TotalRecipients = total;
            b.Status = "draft";
            db.Broadcasts.Add(b);
            await db.SaveChangesAsync();
            return Results.Created($"/api/broadcasts/{b.Id}", b);
        });
        api.MapPost("/broadcasts/{id:long}/{action}", async (long id, string action, CrmDb db) =>
        {
            var b = await db.Broadcasts.FirstOrDefaultAsync(x => x.Id == id);
            if (b is null) return Results.NotFound();
            // Each action is allowed only from certain statuses, for example pause only while
            // queued or running. A disallowed pairing gives null and nothing is saved; the
            // response is 204 either way.
            var msg = action switch
            {
                "start" or "resume" when b.Status is "draft" or "scheduled" or "paused" => Broadcasts.Start(b, resume: action == "resume"),
                "pause" when b.Status is "queued" or "running" => Broadcasts.Pause(b),
                "cancel" when b.Status is "draft" or "scheduled" or "queued" or "running" or "paused" => Broadcasts.Cancel(b),
                _ => null,
            };
            if (msg is null) return Results.NoContent();
            await db.SaveChangesAsync();
            return Results.NoContent();
        });
        api.MapGet("/broadcasts/{id:long}/recipients", async (long id, CrmDb db) =>
        {
            var rows = await db.BroadcastRecipients.AsNoTracking()
                .Where(r => r.BroadcastId == id)
                .OrderByDescending(r => r.UpdatedAt)
                .Take(100)
                .Select(r => new { r.Id, r.PhoneOrJid, r.ContactId, r.Status, r.ErrorMessage, r.SentAt })
                .ToListAsync();
            // Inbound replies are counted per recipient. Messages with no recipient id are grouped
            // under key 0.
            var replies = (await db.Messages.AsNoTracking()
                .Where(m => m.BroadcastId == id && m.Direction == "in")
                .GroupBy(m => m.BroadcastRecipientId)
                .Select(g => new { RecipientId = g.Key, n = g.Count() })
                .ToListAsync()).ToDictionary(x => x.RecipientId ?? 0L, x => x.n);
            // Only the 100 most recently updated recipients are returned, each with its reply
            // count or 0.
            return rows.Select(r => new { r.Id, r.PhoneOrJid, r.SentAt, r.Status, replied = (object)(replies.ContainsKey(r.Id) ? replies[r.Id] : 0) });
        });
        api.MapDelete("/broadcasts/{id:long}", async (long id, CrmDb db) =>
        {
            // Only broadcasts in draft, cancelled or scheduled status can be deleted; any other
            // status gives 404.
            var n = await db.Broadcasts.Where(b => b.Id == id && (b.Status == "draft" || b.Status == "cancelled" || b.Status == "scheduled")).ExecuteDeleteAsync();
            return n == 0 ? Results.NotFound() : Results.NoContent();
        });

        // ---------- /api/settings + /settings/ai-* + /api-keys ----------
        api.MapGet("/settings", async (SettingsService settings) =>
            new { settings = await settings.Get(), hasAiKey = await settings.HasAiKey(), hubModels = SettingsService.HubModels, strategies = SettingsService.PredefinedStrategies });
        api.MapPut("/settings", async (AppSettings body, SettingsService settings) => await settings.Save(body));
        api.MapPut("/settings/ai-key", async (AiKeyInput body, SettingsService settings) =>
        {
            // A blank key clears the stored AI key, and any other value replaces it.
            if (string.IsNullOrWhiteSpace(body.ApiKey)) await settings.ClearAiKey();
            else await settings.SaveAiKey(body.ApiKey);
            return Results.NoContent();
        });
        api.MapPost("/settings/ai-test", async (AiService ai) => Results.Ok(await ai.TestConnection()));

        // The listing never returns the hash or the raw key, only the label, the prefix and the
        // timestamps.
        api.MapGet("/api-keys", async (CrmDb db) => await db.ApiKeys.AsNoTracking()
            .Select(k => new { k.Id, k.Label, k.Prefix, k.CreatedAt, k.LastUsedAt }).ToListAsync());
        api.MapPost("/api-keys", async (ApiKeyInput body, CrmDb db) =>
        {
            // The raw key is "msg_" plus a dashless UUID. Only its SHA-256 hex and its first 12
            // characters are stored, so this response is the only place the full key appears.
            var raw = "msg_" + Engine.EngineJson.Uuid().Replace("-", "");
            var key = new ApiKey { Label = string.IsNullOrWhiteSpace(body.Label) ? "chave" : body.Label.Trim(), KeyHash = Sha256Hex(raw), Prefix = raw[..12] };
            db.ApiKeys.Add(key); await db.SaveChangesAsync();
            return new { key.Id, key.Label, key.Prefix, raw };
        });
        api.MapDelete("/api-keys/{id:long}", async (long id, CrmDb db) =>
            await db.ApiKeys.Where(k => k.Id == id).ExecuteDeleteAsync() == 0 ? Results.NotFound() : Results.NoContent());

        api.MapGet("/webhooks", async (CrmDb db) => await db.Webhooks.AsNoTracking().ToListAsync());
        api.MapPost("/webhooks", async (Webhook body, CrmDb db) =>
        {
            db.Webhooks.Add(body);
            await db.SaveChangesAsync();
            return body;
        });
        api.MapPut("/webhooks/{id:long}", async (long id, Webhook body, CrmDb db) =>
        {
            var hook = await db.Webhooks.FindAsync(id);
            if (hook is null) return Results.NotFound();
            // Every editable webhook field is replaced with the posted value.
            hook.Name = body.Name; hook.Url = body.Url; hook.Scopes = body.Scopes; hook.Headers = body.Headers;
            hook.Enabled = body.Enabled;
            await db.SaveChangesAsync();
            return Results.NoContent();
        });
        api.MapDelete("/webhooks/{id:long}", async (long id, CrmDb db) =>
            await db.Webhooks.Where(w => w.Id == id).ExecuteDeleteAsync() == 0 ? Results.NotFound() : Results.NoContent());
        api.MapPost("/webhooks/{id:long}/test", async (long id, WebhookService hooks) =>
        {
            var r = await hooks.Test(id);
            return new { r.count };
        });

        // A global activity feed of the 500 newest entries across all contacts.
        api.MapGet("/activities", async (CrmDb db) => await db.Activities.AsNoTracking().OrderByDescending(a => a.CreatedAt).Take(500).ToListAsync());
    }
}
