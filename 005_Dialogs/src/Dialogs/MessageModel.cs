/*
 * A plain message holder with a title, a content text and a tag.
 */
namespace Dialogs
{
    public sealed class MessageModel
    {
        private string _tag;

        private string _title;

        private string _content;

        public string Title
        {
            get { return _title; }
            set { _title = value; }
        }

        public string Content
        {
            get { return _content; }
            set { _content = value; }
        }

        /// <summary>
        /// The tag is reached through a get and a set method, not a property, and stays null until
        /// SetTag is called.
        /// </summary>
        public string GetTag()
        {
            return _tag;
        }

        public void SetTag(string tag)
        {
            _tag = tag;
        }
    }
}
