/*
 * Builds a fixed set of stage-history templates and attaches one to each order whose status it
 * recognises. Each order then gets a current-stage summary, a creator and per-stage flags derived
 * from the attached records. Not-signed orders take the eight list templates in turn, using the
 * shared counter idx. Orders whose status is a key of the dictionary take that keyed template. Any
 * other order is skipped and left unchanged. The creator step reads idx again, and the stage
 * labels come from ResolveStatusLabel of the same class.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using DrareriaShared.UI.Models;
using DrareriaShared.UI.Services;

internal sealed partial class SelroNexService : ISelroNexService
{
    /// <summary>
    /// Mutates the orders in place and returns nothing. Each call rebuilds every template and
    /// restarts idx at 0, so a second call replaces the Stages collections of matching orders with
    /// new objects. Dates come from DateTime.Today at call time, so the histories shift with the
    /// day the method runs.
    /// </summary>
    private void AssignStagesToOrders()
    {
        // The three briefs carry MemberId 1, 2 and 3. The same instances are set as Assignee or
        // Reviewer on many stage records, so a change to one brief shows on every stage and order
        // that references it.
        var staff = new DrareriaShared.UI.Models.StaffMemberBrief
        {
            MemberId = 1,
            StaffNo = Constant.StaffNoStaff1,
            Nickname = Constant.NicknameStaff1,
            AvatarUrl = Constant.AvatarStaff1
        };
        var manager = new DrareriaShared.UI.Models.StaffMemberBrief
        {
            MemberId = 2,
            StaffNo = Constant.StaffNoManager,
            Nickname = Constant.NicknameManager,
            AvatarUrl = Constant.AvatarManager
        };
        var deputyManager = new DrareriaShared.UI.Models.StaffMemberBrief
        {
            MemberId = 3,
            StaffNo = Constant.StaffNoDeputyManager,
            Nickname = Constant.NicknameDeputyManager,
            AvatarUrl = Constant.AvatarDeputyManager
        };

        // Each of the eight templates lists the same seven stage codes in the same order, from
        // Sign to Finish. Its first item is the stage code that becomes the order's CurrentStage.
        // In every template the stages after that code are StageNotEntered with default EnteredAt.
        // Dates go backwards from today; in the Comparing template, for example, Sign is entered
        // at Today-14 and Comparing at Today-3. The list position matters, because the creator
        // rule further down works on index modulo templates.Count.
        var templates = new List<(string currentStage, DrareriaShared.UI.Models.StageRecord[] stages)>
        {
            (Constant.StageStatusChanging, new[] {
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageSigning, StageName="Sign", Status=Constant.StageStatusCompleted,
                    EnteredAt=DateTime.Today.AddDays(-3), SubmittedAt=DateTime.Today.AddDays(-3), ReviewedAt=DateTime.Today.AddDays(-3) },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageStatusChanging, StageName="Changing", Status=Constant.StagePass, Assignee=manager,
                    EnteredAt=DateTime.Today.AddDays(-2) },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StagePrinting, StageName="Printing", Status=Constant.StageNotEntered, EnteredAt=default },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageInstalling, StageName="Installing", Status=Constant.StageNotEntered, EnteredAt=default },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageDelivering, StageName="Delivering", Status=Constant.StageNotEntered, EnteredAt=default },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageComparing, StageName="Comparing", Status=Constant.StageNotEntered, EnteredAt=default },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageFinish, StageName="Finish", Status=Constant.StageNotEntered, EnteredAt=default },
            }),
            (Constant.StageStatusChanging, new[] {
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageSigning, StageName="Sign", Status=Constant.StageStatusCompleted,
                    EnteredAt=DateTime.Today.AddDays(-5), SubmittedAt=DateTime.Today.AddDays(-5), ReviewedAt=DateTime.Today.AddDays(-5) },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageStatusChanging, StageName="Changing", Status=Constant.StagePending, Assignee=staff,
                    EnteredAt=DateTime.Today.AddDays(-4), SubmittedAt=DateTime.Today.AddDays(-1) },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StagePrinting, StageName="Printing", Status=Constant.StageNotEntered, EnteredAt=default },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageInstalling, StageName="Installing", Status=Constant.StageNotEntered, EnteredAt=default },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageDelivering, StageName="Delivering", Status=Constant.StageNotEntered, EnteredAt=default },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageComparing, StageName="Comparing", Status=Constant.StageNotEntered, EnteredAt=default },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageFinish, StageName="Finish", Status=Constant.StageNotEntered, EnteredAt=default },
            }),
            (Constant.StagePrinting, new[] {
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageSigning, StageName="Sign", Status=Constant.StageStatusCompleted,
                    EnteredAt=DateTime.Today.AddDays(-6), SubmittedAt=DateTime.Today.AddDays(-6), ReviewedAt=DateTime.Today.AddDays(-6) },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageStatusChanging, StageName="Changing", Status=Constant.StageStatusCompleted, Assignee=manager,
                    EnteredAt=DateTime.Today.AddDays(-5), SubmittedAt=DateTime.Today.AddDays(-4), ReviewedAt=DateTime.Today.AddDays(-4) },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StagePrinting, StageName="Printing", Status=Constant.StagePass, Assignee=deputyManager,
                    EnteredAt=DateTime.Today.AddDays(-4) },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageInstalling, StageName="Installing", Status=Constant.StageNotEntered, EnteredAt=default },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageDelivering, StageName="Delivering", Status=Constant.StageNotEntered, EnteredAt=default },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageComparing, StageName="Comparing", Status=Constant.StageNotEntered, EnteredAt=default },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageFinish, StageName="Finish", Status=Constant.StageNotEntered, EnteredAt=default },
            }),
            (Constant.StagePrinting, new[] {
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageSigning, StageName="Sign", Status=Constant.StageStatusCompleted,
                    EnteredAt=DateTime.Today.AddDays(-8), SubmittedAt=DateTime.Today.AddDays(-8), ReviewedAt=DateTime.Today.AddDays(-8) },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageStatusChanging, StageName="Changing", Status=Constant.StageStatusCompleted, Assignee=manager,
                    EnteredAt=DateTime.Today.AddDays(-7), SubmittedAt=DateTime.Today.AddDays(-6), ReviewedAt=DateTime.Today.AddDays(-6) },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StagePrinting, StageName="Printing", Status=Constant.StagePending, Assignee=deputyManager, Reviewer=staff,
                    EnteredAt=DateTime.Today.AddDays(-6), SubmittedAt=DateTime.Today.AddDays(-1) },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageInstalling, StageName="Installing", Status=Constant.StageNotEntered, EnteredAt=default },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageDelivering, StageName="Delivering", Status=Constant.StageNotEntered, EnteredAt=default },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageComparing, StageName="Comparing", Status=Constant.StageNotEntered, EnteredAt=default },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageFinish, StageName="Finish", Status=Constant.StageNotEntered, EnteredAt=default },
            }),
            (Constant.StageInstalling, new[] {
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageSigning, StageName="Sign", Status=Constant.StageStatusCompleted,
                    EnteredAt=DateTime.Today.AddDays(-10), SubmittedAt=DateTime.Today.AddDays(-10), ReviewedAt=DateTime.Today.AddDays(-10) },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageStatusChanging, StageName="Changing", Status=Constant.StageStatusCompleted, Assignee=staff,
                    EnteredAt=DateTime.Today.AddDays(-9), SubmittedAt=DateTime.Today.AddDays(-8), ReviewedAt=DateTime.Today.AddDays(-8) },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StagePrinting, StageName="Printing", Status=Constant.StageStatusCompleted, Assignee=deputyManager,
                    EnteredAt=DateTime.Today.AddDays(-8), SubmittedAt=DateTime.Today.AddDays(-6), ReviewedAt=DateTime.Today.AddDays(-5) },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageInstalling, StageName="Installing", Status=Constant.StagePass, Assignee=manager, Reviewer=staff,
                    EnteredAt=DateTime.Today.AddDays(-5) },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageDelivering, StageName="Delivering", Status=Constant.StageNotEntered, EnteredAt=default },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageComparing, StageName="Comparing", Status=Constant.StageNotEntered, EnteredAt=default },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageFinish, StageName="Finish", Status=Constant.StageNotEntered, EnteredAt=default },
            }),
            (Constant.StageComparing, new[] {
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageSigning, StageName="Sign", Status=Constant.StageStatusCompleted,
                    EnteredAt=DateTime.Today.AddDays(-14), SubmittedAt=DateTime.Today.AddDays(-14), ReviewedAt=DateTime.Today.AddDays(-14) },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageStatusChanging, StageName="Changing", Status=Constant.StageStatusCompleted, Assignee=manager,
                    EnteredAt=DateTime.Today.AddDays(-13), SubmittedAt=DateTime.Today.AddDays(-12), ReviewedAt=DateTime.Today.AddDays(-12) },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StagePrinting, StageName="Printing", Status=Constant.StageStatusCompleted, Assignee=deputyManager,
                    EnteredAt=DateTime.Today.AddDays(-12), SubmittedAt=DateTime.Today.AddDays(-10), ReviewedAt=DateTime.Today.AddDays(-9) },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageInstalling, StageName="Installing", Status=Constant.StageStatusCompleted, Assignee=manager,
                    EnteredAt=DateTime.Today.AddDays(-9), SubmittedAt=DateTime.Today.AddDays(-7), ReviewedAt=DateTime.Today.AddDays(-6) },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageDelivering, StageName="Delivering", Status=Constant.StageStatusCompleted, Assignee=staff,
                    EnteredAt=DateTime.Today.AddDays(-6), SubmittedAt=DateTime.Today.AddDays(-4), ReviewedAt=DateTime.Today.AddDays(-3) },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageComparing, StageName="Comparing", Status=Constant.StagePass, Assignee=deputyManager, Reviewer=staff,
                    EnteredAt=DateTime.Today.AddDays(-3) },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageFinish, StageName="Finish", Status=Constant.StageNotEntered, EnteredAt=default },
            }),
            (Constant.StagePrinting, new[] {
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageSigning, StageName="Sign", Status=Constant.StageStatusCompleted,
                    EnteredAt=DateTime.Today.AddDays(-4), SubmittedAt=DateTime.Today.AddDays(-4), ReviewedAt=DateTime.Today.AddDays(-4) },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageStatusChanging, StageName="Changing", Status=Constant.StageStatusCompleted, Assignee=staff,
                    EnteredAt=DateTime.Today.AddDays(-3), SubmittedAt=DateTime.Today.AddDays(-2), ReviewedAt=DateTime.Today.AddDays(-2) },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StagePrinting, StageName="Printing", Status=Constant.StageNotEntered, EnteredAt=DateTime.Today.AddDays(-2) },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageInstalling, StageName="Installing", Status=Constant.StageNotEntered, EnteredAt=default },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageDelivering, StageName="Delivering", Status=Constant.StageNotEntered, EnteredAt=default },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageComparing, StageName="Comparing", Status=Constant.StageNotEntered, EnteredAt=default },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageFinish, StageName="Finish", Status=Constant.StageNotEntered, EnteredAt=default },
            }),
            (Constant.StagePrinting, new[] {
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageSigning, StageName="Sign", Status=Constant.StageStatusCompleted,
                    EnteredAt=DateTime.Today.AddDays(-9), SubmittedAt=DateTime.Today.AddDays(-9), ReviewedAt=DateTime.Today.AddDays(-9) },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageStatusChanging, StageName="Changing", Status=Constant.StageStatusCompleted, Assignee=manager,
                    EnteredAt=DateTime.Today.AddDays(-8), SubmittedAt=DateTime.Today.AddDays(-7), ReviewedAt=DateTime.Today.AddDays(-7) },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StagePrinting, StageName="Printing", Status=Constant.StageStatusCanceled, Assignee=deputyManager, Reviewer=staff,
                    EnteredAt=DateTime.Today.AddDays(-7), SubmittedAt=DateTime.Today.AddDays(-2) },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageInstalling, StageName="Installing", Status=Constant.StageNotEntered, EnteredAt=default },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageDelivering, StageName="Delivering", Status=Constant.StageNotEntered, EnteredAt=default },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageComparing, StageName="Comparing", Status=Constant.StageNotEntered, EnteredAt=default },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageFinish, StageName="Finish", Status=Constant.StageNotEntered, EnteredAt=default },
            }),
        };

        // These templates are keyed by the order's Status rather than chosen in turn, and their
        // current stage is null. That null makes the active-stage lookup fall back to the last
        // completed stage. The initializer uses the indexer, so a repeated key would overwrite the
        // earlier entry instead of throwing.
        var overdueTemplates = new Dictionary<string, (string currentStage, DrareriaShared.UI.Models.StageRecord[] stages)>
        {
            // Every stage here is StageStatusCompleted, so the fallback lands on the Finish record
            // itself. Finish has no ReviewedAt, so its ClosedAt below becomes its EnteredAt,
            // Today-1.
            [Constant.StageFinish] = (null, new[] {
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageSigning, StageName="Sign", Status=Constant.StageStatusCompleted,
                    EnteredAt=DateTime.Today.AddDays(-15), SubmittedAt=DateTime.Today.AddDays(-15), ReviewedAt=DateTime.Today.AddDays(-15) },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageStatusChanging, StageName="Changing", Status=Constant.StageStatusCompleted, Assignee=staff,
                    EnteredAt=DateTime.Today.AddDays(-14), SubmittedAt=DateTime.Today.AddDays(-13), ReviewedAt=DateTime.Today.AddDays(-13) },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StagePrinting, StageName="Printing", Status=Constant.StageStatusCompleted, Assignee=deputyManager,
                    EnteredAt=DateTime.Today.AddDays(-13), SubmittedAt=DateTime.Today.AddDays(-11), ReviewedAt=DateTime.Today.AddDays(-10) },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageInstalling, StageName="Installing", Status=Constant.StageStatusCompleted, Assignee=manager, Reviewer=staff,
                    EnteredAt=DateTime.Today.AddDays(-10), SubmittedAt=DateTime.Today.AddDays(-8), ReviewedAt=DateTime.Today.AddDays(-7) },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageDelivering, StageName="Delivering", Status=Constant.StageStatusCompleted, Assignee=manager,
                    EnteredAt=DateTime.Today.AddDays(-7), SubmittedAt=DateTime.Today.AddDays(-5), ReviewedAt=DateTime.Today.AddDays(-4) },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageComparing, StageName="Comparing", Status=Constant.StageStatusCompleted, Assignee=deputyManager, Reviewer=staff,
                    EnteredAt=DateTime.Today.AddDays(-4), SubmittedAt=DateTime.Today.AddDays(-2), ReviewedAt=DateTime.Today.AddDays(-1) },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageFinish, StageName="Finish", Status=Constant.StageStatusCompleted, EnteredAt=DateTime.Today.AddDays(-1) },
            }),
            [Constant.StagePendingDeliver] = (null, new[] {
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageSigning, StageName="Sign", Status=Constant.StageStatusCompleted,
                    EnteredAt=DateTime.Today.AddDays(-3), SubmittedAt=DateTime.Today.AddDays(-3), ReviewedAt=DateTime.Today.AddDays(-3) },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageStatusChanging, StageName="Changing", Status=Constant.StageStatusCompleted, Assignee=manager,
                    EnteredAt=DateTime.Today.AddDays(-2), SubmittedAt=DateTime.Today.AddDays(-1), ReviewedAt=DateTime.Today.AddDays(-1) },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StagePrinting, StageName="Printing", Status=Constant.StageNotEntered, EnteredAt=default },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageInstalling, StageName="Installing", Status=Constant.StageNotEntered, EnteredAt=default },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageDelivering, StageName="Delivering", Status=Constant.StageNotEntered, EnteredAt=default },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageComparing, StageName="Comparing", Status=Constant.StageNotEntered, EnteredAt=default },
                new DrareriaShared.UI.Models.StageRecord { StageCode=Constant.StageFinish, StageName="Finish", Status=Constant.StageNotEntered, EnteredAt=default },
            }),
        };

        // idx counts only the not-signed orders seen so far. It picks their template and is reused
        // by the creator rule for every order that follows, including dictionary-matched ones.
        int idx = 0;
        foreach (var order in orders)
        {
            (string currentStage, DrareriaShared.UI.Models.StageRecord[] stages) tmplData;
            if (order.Status == Constant.StageStatusNotSigned)
            {
                // Round-robin over eight templates: the first not-signed order gets template 0,
                // the eighth gets template 7, and the ninth gets template 0 again.
                tmplData = templates[idx % templates.Count];
                idx++;
            }
            else if (!overdueTemplates.TryGetValue(order.Status, out tmplData))
            {
                // An order with any other status keeps whatever Stages, summary and creator it
                // already had. Dictionary.TryGetValue throws ArgumentNullException for a null key,
                // so an order with a null Status that does not equal StageStatusNotSigned ends the
                // loop with that exception.
                continue;
            }
            // The new ObservableCollection has its own list, but it holds the template's
            // StageRecord objects themselves. Orders given the same template therefore share
            // records; for instance, the first and ninth not-signed orders share them, as do all
            // orders with the same keyed status. The flag and ClosedAt writes below also land on
            // those shared records.
            order.Stages = new ObservableCollection<DrareriaShared.UI.Models.StageRecord>(tmplData.stages);
            // For dictionary-matched orders this sets CurrentStage to null, overwriting any
            // earlier value.
            order.CurrentStage = tmplData.currentStage;

            // With a current stage, the match is by StageCode only, whatever the status. In the
            // seventh template this picks the Printing record even though its status is
            // StageNotEntered. Without one, the last completed stage is taken, which is Finish for
            // the StageFinish template.
            var activeStage = tmplData.currentStage != null
                ? tmplData.stages.FirstOrDefault(s => s.StageCode == tmplData.currentStage)
                : tmplData.stages.LastOrDefault(x => x.Status == Constant.StageStatusCompleted);
            // If nothing matches, the six summary fields below keep their previous values rather
            // than being cleared.
            if (activeStage != null)
            {
                order.StageName = activeStage.StageName;
                order.StageCode = activeStage.StageCode;
                // StageStatus receives whatever ResolveStatusLabel returns for the raw status
                // together with the assignee and reviewer, not the status code itself.
                order.StageStatus = ResolveStatusLabel(activeStage.Status, activeStage.Assignee, activeStage.Reviewer);
                order.StageEnteredAt = activeStage.EnteredAt;
                order.Assignee = activeStage.Assignee;
                order.Reviewer = activeStage.Reviewer;
            }

            // In every template the Sign record is completed but has no Assignee, so the fallback
            // in the existing comment below decides the creator. In the third template, Sign is
            // skipped for its null assignee and the completed Changing stage yields the manager
            // brief. In the fifth template the same step yields the staff brief.
            var signingStage = tmplData.stages.FirstOrDefault(s =>
                s.StageCode == Constant.StageSigning &&
                (s.Status == Constant.StageStatusUnderReview || s.Status == Constant.StageStatusCompleted));
            // The signing stage counts only when it is under review or completed. If there is no
            // such stage, or it has no assignee, the assignee of the first completed stage that has
            // one is used instead, and the creator can still end up null.
            order.Creator = signingStage?.Assignee
                            ?? tmplData.stages.FirstOrDefault(x => x.Status == Constant.StageStatusCompleted && x.Assignee != null)?.Assignee;
            // Some orders get no creator.
            int iMod = idx - 1;
            // iMod is the index of the most recent not-signed order, even when the current order
            // came from the dictionary. Before any not-signed order, iMod is -1, and in C# -1 % 8
            // is -1, which matches no slot below.
            int slot = iMod % templates.Count;
            // Worked case: the seventh not-signed order leaves idx at 7, so iMod is 6, slot is 6
            // and iMod is even, and its creator is cleared. A StageFinish order processed right
            // after it sees the same iMod 6 and loses its creator as well.
            if ((slot == 1 || slot == 6 || slot == 7) && iMod % 2 == 0)
                order.Creator = null;

            if (order.Stages != null)
            {
                foreach (var stage in order.Stages)
                {
                    // Case labels must be compile-time constants and must differ from each other.
                    // The eight Constant members named here are therefore const strings with
                    // distinct values. A stage whose code matches no case keeps its existing
                    // Assignable and ReviewerEnabled values.
                    switch (stage.StageCode)
                    {
                        // Sign and Finish records get neither an assignee nor a reviewer slot.
                        case Constant.StageSigning:
                        case Constant.StageFinish:
                        case Constant.StagePendingDeliver:
                            stage.Assignable = false;
                            stage.ReviewerEnabled = false;
                            break;
                        // Changing, Printing and Delivering allow an assignee but no reviewer.
                        // This holds even where a template record already carries a Reviewer, such
                        // as the Printing stage of the fourth template.
                        case Constant.StageStatusChanging:
                            stage.Assignable = true;
                            stage.ReviewerEnabled = false;
                            break;
                        case Constant.StagePrinting:
                        case Constant.StageDelivering:
                            stage.Assignable = true;
                            stage.ReviewerEnabled = false;
                            break;
                        // Installing and Comparing are the only codes that enable both the
                        // assignee and the reviewer.
                        case Constant.StageInstalling:
                        case Constant.StageComparing:
                            stage.Assignable = true;
                            stage.ReviewerEnabled = true;
                            break;
                    }
                    // ClosedAt is set only for these two status values; every other stage keeps
                    // its existing ClosedAt.
                    if (stage.Status == Constant.StageStatusCompleted ||
                        stage.Status == Constant.StageFinish)
                    {
                        // ReviewedAt wins when present. Completed stages without it, such as Sign
                        // in the first template or Finish in the StageFinish template, close at
                        // their EnteredAt. Sign in the first template gives Today-3 either way,
                        // since its three dates match.
                        stage.ClosedAt = stage.ReviewedAt ?? stage.EnteredAt;
                    }
                }
            }
        }
    }
}
