// Stand-in for Prism's Prism.Regions.Region on a ContentControl host: navigation creates the named view
// or reuses one that agrees to be the target, shows it, and calls the INavigationAware hooks of the view
// and of its view model.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Prism.Regions
{
    public class Region : IRegion, IRegionNavigationService
    {
        private readonly ContentControl host;
        private readonly List<object> views = new List<object>();
        // The target each view was made for: a view a factory made is found again by that name.
        private readonly Dictionary<object, string> targets = new Dictionary<object, string>();
        private readonly RegionNavigationJournal journal;

        internal Region(string name, ContentControl host)
        {
            this.Name = name;
            this.host = host;
            this.journal = new RegionNavigationJournal(this);
        }

        public string Name { get; }

        public IEnumerable<object> Views => this.views;

        public IEnumerable<object> ActiveViews
        {
            get
            {
                if (this.host.Content != null)
                {
                    yield return this.host.Content;
                }
            }
        }

        public IRegionNavigationService NavigationService => this;

        IRegion IRegionNavigationService.Region => this;

        public IRegionNavigationJournal Journal => this.journal;

        public void RequestNavigate(string target)
        {
            this.RequestNavigate(target, null, null);
        }

        public void RequestNavigate(string target, Action<NavigationResult> navigationCallback)
        {
            this.RequestNavigate(target, navigationCallback, null);
        }

        public void RequestNavigate(string target, NavigationParameters navigationParameters)
        {
            this.RequestNavigate(target, null, navigationParameters);
        }

        public void RequestNavigate(string target, Action<NavigationResult> navigationCallback, NavigationParameters navigationParameters)
        {
            this.Navigate(target, navigationParameters, navigationCallback, true);
        }

        internal void Navigate(string target, NavigationParameters parameters, Action<NavigationResult> callback, bool record)
        {
            NavigationContext context = new NavigationContext(this, new Uri(target ?? string.Empty, UriKind.RelativeOrAbsolute), parameters);
            NavigationResult result;
            try
            {
                if (string.IsNullOrEmpty(target))
                {
                    throw new ArgumentNullException(nameof(target));
                }
                object view = this.views.Find(candidate => (this.targets[candidate] == target || RegionManager.IsViewFor(candidate, target)) && IsNavigationTarget(candidate, context));
                if (view == null)
                {
                    view = RegionManager.CreateView(target);
                    // This stub never removes views. Prism drops a deactivated view whose
                    // IRegionMemberLifetime.KeepAlive is false.
                    this.views.Add(view);
                    this.targets[view] = target;
                }
                // This stub asks no IConfirmNavigationRequest, unlike Prism, where the current
                // view or view model can veto leaving.
                object previous = this.host.Content;
                if (previous != null && previous != view)
                {
                    ForViewAndViewModel(previous, aware => aware.OnNavigatedFrom(context));
                }
                this.host.Content = view;
                ForViewAndViewModel(view, aware => aware.OnNavigatedTo(context));
                if (record)
                {
                    this.journal.Record(target, parameters);
                }
                result = new NavigationResult(context, true);
            }
            catch (Exception ex)
            {
                result = new NavigationResult(context, ex);
            }
            callback?.Invoke(result);
        }

        // A view that is not navigation-aware, and has no such view model, is always reused.
        private static bool IsNavigationTarget(object view, NavigationContext context)
        {
            bool isTarget = true;
            ForViewAndViewModel(view, aware => isTarget &= aware.IsNavigationTarget(context));
            return isTarget;
        }

        private static void ForViewAndViewModel(object view, Action<INavigationAware> action)
        {
            if (view is INavigationAware awareView)
            {
                action(awareView);
            }
            if (view is FrameworkElement element && element.DataContext is INavigationAware awareViewModel && !ReferenceEquals(awareViewModel, view))
            {
                action(awareViewModel);
            }
        }
    }
}
