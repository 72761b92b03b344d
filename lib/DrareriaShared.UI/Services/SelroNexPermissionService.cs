using System;
using DrareriaShared.UI.Models;

namespace DrareriaShared.UI.Services
{
    /// <summary>
    /// Answers what the signed-in member may do in the current store. Nothing is allowed without a
    /// member, and nothing while the store's subscription has lapsed.
    /// </summary>
    public class SelroNexPermissionService
    {
        private StaffMember _user;
        private Subscription _subscription;

        public SelroNexPermissionService(StaffMember user, Subscription subscription)
        {
            Update(user, subscription);
        }

        public void Update(StaffMember user, Subscription subscription)
        {
            _user = user;
            _subscription = subscription;
        }

        public void Reset()
        {
            Update(null, null);
        }

        private bool SubscriptionActive
        {
            get
            {
                if (_subscription == null) return false;
                if (string.Equals(_subscription.Status, "expired", StringComparison.OrdinalIgnoreCase)) return false;
                return _subscription.ExpiresAt == null || _subscription.ExpiresAt.Value > DateTime.Now;
            }
        }

        public bool Can(string permission)
        {
            return _user != null && SubscriptionActive && _user.HasPermission(permission);
        }

        public bool CanCreateOrder => Can(SelroNexPermission.SubmissionCreate);

        public bool CanEditOrder => Can(SelroNexPermission.SubmissionEdit);

        public bool CanEditPricing => Can(SelroNexPermission.SubmissionEdit);

        public bool CanViewFinancial => Can(SelroNexPermission.SubmissionFinancialView);

        public bool CanViewPhone => Can(SelroNexPermission.CustomerShowPhone);

        private bool IsMe(StaffMemberBrief member) => member != null && _user != null && member.MemberId == _user.MemberId;

        /// <summary>The assignee of the active stage submits it while it waits for work.</summary>
        public bool CanSubmitStage(OrderModel order)
        {
            var stage = order?.ActiveStage;
            if (stage == null || stage.Status != Constant.StagePending) return false;
            return IsMe(stage.Assignee) ? SubscriptionActive : Can(SelroNexPermission.StageSubmit) && stage.Assignee == null;
        }

        /// <summary>The reviewer of the active stage reviews it once it is submitted.</summary>
        public bool CanReviewStage(OrderModel order)
        {
            var stage = order?.ActiveStage;
            if (stage == null || stage.Status != Constant.StageStatusUnderReview) return false;
            return IsMe(stage.Reviewer) ? SubscriptionActive : Can(SelroNexPermission.StageReview);
        }

        public bool CanDispatchOrder(OrderModel order)
        {
            return order?.ActiveStage != null && Can(SelroNexPermission.StageAssign);
        }

        public bool CanAdvanceStage(OrderModel order)
        {
            return order?.ActiveStage != null && Can(SelroNexPermission.StageAdvance);
        }
    }
}
