/*
 * Holds one lazily created, process-wide setting for whether feature badges are shown. It raises
 * PropertyChanged so that bound views update when the setting changes.
 */
using System;
using System.ComponentModel;

namespace LordaFen.Common
{
    public sealed class FeatureBadgeSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// Lazy in its default mode builds the instance once, on first access to Instance, even
        /// with concurrent callers.
        /// </summary>
        private static readonly Lazy<FeatureBadgeSettings> _instance =
            new Lazy<FeatureBadgeSettings>(() => new FeatureBadgeSettings());

        public static FeatureBadgeSettings Instance
        {
            get { return _instance.Value; }
        }

        private bool _showBadges = true;
        public bool ShowBadges
        {
            get { return _showBadges; }
            set
            {
                // Assigning the current value raises no notification.
                if (_showBadges == value)
                {
                    return;
                }

                _showBadges = value;
                RaisePropertyChanged("ShowBadges");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void RaisePropertyChanged(string propertyName)
        {
            // Copying the handler to a local keeps an unsubscribe between the check and the call
            // from leaving a null delegate.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
