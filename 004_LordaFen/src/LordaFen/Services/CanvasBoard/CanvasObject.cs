using System;

namespace LordaFen.Services.CanvasBoard
{
    /// <summary>
    /// One addressable object on the board. This is the board's model; no WPF type appears here so the
    /// geometry, grouping, and persistence logic can be exercised without a window.
    /// </summary>
    /// <remarks>
    /// Subclasses add a concrete kind. Everything shared, identity, geometry, the busy/locked flags,
    /// and the parent link, lives here.
    /// </remarks>
    public abstract class CanvasObject
    {
        private string id;
        private string name;
        private double x;
        private double y;
        private double width;
        private double height;
        private string pendingTaskId;
        private string pendingRole;
        private bool isLocked;
        private bool isVisible;
        private string parentId;
        private bool isSubmitting;
        private bool hasSubmitInFlight;

        public abstract CanvasObjectKind Kind { get; }

        protected CanvasObject(string name)
        {
            // Every new object gets a fresh id. Loading swaps it through RestoreId afterwards.
            SetId(NewGuidText());
            Name = name;
            // New objects start visible even though the field defaults to false.
            IsVisible = true;
        }

        /// <summary>
        /// A fresh Guid's text in the looked-up format; a format the Guid refuses is left out and the
        /// text takes the Guid's default form.
        /// </summary>
        internal static string NewGuidText()
        {
            Guid guid = Guid.NewGuid();
            try
            {
                return guid.ToString(StringTable.bgg(-533176604));
            }
            catch (FormatException)
            {
                return guid.ToString();
            }
        }

        /// <summary>Stable identity. Assigned once; the group relation and saved references key on it.</summary>
        public string Id
        {
            get { return id; }
        }

        private void SetId(string value)
        {
            id = value;
        }

        /// <summary>Reloads the identity a saved object carried; a null/empty value keeps the new one.</summary>
        public void RestoreId(string id)
        {
            // Blank or whitespace input keeps the generated id rather than clearing it.
            if (!string.IsNullOrWhiteSpace(id))
            {
                SetId(id);
            }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        /// <summary>Display-space units.</summary>
        public double X
        {
            get { return x; }
            set { x = value; }
        }

        public double Y
        {
            get { return y; }
            set { y = value; }
        }

        public double Width
        {
            get { return width; }
            set { width = value; }
        }

        public double Height
        {
            get { return height; }
            set { height = value; }
        }

        /// <summary>
        /// Id of work still in flight for this object. Settled objects carry none.
        /// </summary>
        public string PendingTaskId
        {
            get { return pendingTaskId; }
            set { pendingTaskId = value; }
        }

        /// <summary>Where the pending work delivers. Null when nothing is pending.</summary>
        public string PendingRole
        {
            get { return pendingRole; }
            set { pendingRole = value; }
        }

        public bool IsLocked
        {
            get { return isLocked; }
            set { isLocked = value; }
        }

        public bool IsVisible
        {
            get { return isVisible; }
            set { isVisible = value; }
        }

        /// <summary>Group link. Null when the object is not part of a group.</summary>
        public string ParentId
        {
            get { return parentId; }
            set { parentId = value; }
        }

        public CanvasRect Bounds
        {
            get { return new CanvasRect(X, Y, Width, Height); }
        }

        /// <summary>
        /// Whether the object can be saved and restored. True unless a subclass says otherwise.
        /// </summary>
        public virtual bool IsPersistable
        {
            get { return true; }
        }

        /// <summary>Whether the object is currently being submitted.</summary>
        public bool IsSubmitting
        {
            get { return isSubmitting; }
            set { isSubmitting = value; }
        }

        /// <summary>Whether pointer gestures may move/resize/delete this object.</summary>
        public bool IsInteractable
        {
            // An empty PendingTaskId counts as nothing pending, the same as null.
            get { return !IsLocked && !IsSubmitting && string.IsNullOrEmpty(PendingTaskId); }
        }

        /// <summary>
        /// Cached flag: true while a submit involving this object is in flight.
        /// </summary>
        public bool HasSubmitInFlight
        {
            get { return hasSubmitInFlight; }
            set { hasSubmitInFlight = value; }
        }

        /// <summary>
        /// Whether the object may be selected; by default the same as <see cref="IsInteractable"/>.
        /// </summary>
        public virtual bool IsSelectable
        {
            get { return IsInteractable; }
        }

        /// <summary>The busy signal that doubles as the visual cue: submitting or pending.</summary>
        public bool IsBusy
        {
            // A locked object is not busy but is still not interactable. The two flags differ only
            // by the lock.
            get { return IsSubmitting || !string.IsNullOrEmpty(PendingTaskId); }
        }

        public void Offset(double dx, double dy)
        {
            X += dx;
            Y += dy;
        }

        public override string ToString()
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                StringTable.bgg(-533198572), Kind, Id.Substring(0, 6), Name, Bounds);
        }
    }
}
