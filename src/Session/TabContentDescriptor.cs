namespace QuareFen.DockHost.Presentation.Session
{
    /// <summary>The restorability and dirty state a content provider supplies for one tab.</summary>
    public readonly struct TabContentDescriptor
    {
        /// <param name="isDirty">True when the tab has unsaved changes.</param>
        public TabContentDescriptor(bool isDirty)
        {
            // A default-constructed descriptor also reports IsDirty as false.
            IsDirty = isDirty;
        }

        /// <summary>True when the tab has unsaved changes.</summary>
        public bool IsDirty { get; }
    }
}
