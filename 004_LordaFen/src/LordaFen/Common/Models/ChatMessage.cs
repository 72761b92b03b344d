/*
 * One chat entry. Its kind is fixed at construction, while its content and streaming flag can
 * change, and each change notifies bindings through INotifyPropertyChanged.
 */
using System;
using System.ComponentModel;

namespace LordaFen.Common.Models
{
    public class ChatMessage : INotifyPropertyChanged
    {
        private readonly ChatMessageKind kind;
        private string content;
        private bool isStreaming;

        public event PropertyChangedEventHandler PropertyChanged;

        public ChatMessage(
            ChatMessageKind kind,
            string content)
        {
            this.kind = kind;
            // A null content becomes an empty string here, so a new message always starts with
            // non-null text.
            this.content = content ?? String.Empty;
        }

        public ChatMessageKind Kind
        {
            get
            {
                return kind;
            }
        }

        public string Content
        {
            get
            {
                return content;
            }
            // Stores the value as given, null included, and raises PropertyChanged on every
            // assignment, even one that leaves the text unchanged.
            set
            {
                content = value;

                OnPropertyChanged(nameof(Content));
            }
        }

        public bool IsStreaming
        {
            get
            {
                return isStreaming;
            }
            // Like Content, this notifies on every set, whether or not the flag actually changes.
            set
            {
                isStreaming = value;

                OnPropertyChanged(nameof(IsStreaming));
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            // The null-conditional call does nothing when no handler is subscribed.
            PropertyChanged?.Invoke(
                this,
                new PropertyChangedEventArgs(propertyName));
        }
    }
}
