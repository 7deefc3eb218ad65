/*
 * Turns a sequence's steps, in step order, into pending follow-ups for one contact and logs an
 * activity noting the enrolment. Everything is only added to the passed context, so nothing
 * persists until the caller saves it. A return of 0 means nothing was queued.
 */
using Microsoft.EntityFrameworkCore;
using WaCrm.Api.Data;

namespace WaCrm.Api.Services;

public static class SequenceService
{
    /// <summary>
    /// Enrolls a contact in a sequence by queueing its steps as pending follow-ups.
    /// Skipped when the contact already has an active sequence.
    /// </summary>
    public static async Task<int> EnrollAsync(CrmDb db, long contactId, long sequenceId)
    {
        var seq = await db.Sequences.Include(x => x.Steps)
            .FirstOrDefaultAsync(x => x.Id == sequenceId && x.Enabled);
        if (seq == null) return 0;

        // Only pending follow-ups from this same sequence block a new enrolment; follow-ups with
        // any other status let the contact enrol again.
        var alreadyActive = await db.FollowUps.AnyAsync(f =>
            f.ContactId == contactId && f.SequenceId == sequenceId && f.Status == "pending");
        if (alreadyActive) return 0;

        var dueBase = DateTime.UtcNow;
        var count = 0;
        foreach (var step in seq.Steps.OrderBy(x => x.Order))
        {
            // Delays add up from the previous step's due time, so delays of 24 and 48 hours give
            // due times 24 and 72 hours from now.
            dueBase = dueBase.AddHours(step.DelayHours);
            db.FollowUps.Add(new FollowUp
            {
                ContactId = contactId,
                DueAt = dueBase,
                Message = step.Message,
                DocumentId = step.DocumentId,
                UseAi = step.UseAi,
                CancelOnReply = seq.StopOnReply,
                Origin = "sequence",
                SequenceId = seq.Id,
                SequenceStep = step.Order,
                Note = $"{seq.Name} - step {step.Order}"
            });
            count++;
        }
        db.Activities.Add(new Activity
        {
            ContactId = contactId,
            Kind = "sequence",
            Text = $"Enrolled in \"{seq.Name}\" ({count} steps)"
        });
        return count;
    }
}
