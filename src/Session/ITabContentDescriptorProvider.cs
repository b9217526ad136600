namespace QuareFen.DockHost.Presentation.Session
{
    /// <summary>
    /// Supplies a tab's restorability and dirty state from its host-owned abstraction, which is the only view of a
    /// tab the host has — it never reaches into the application release, so it cannot ask the document whether it
    /// carries unsaved changes. Supplied as an optional service: the default treats a tab as restorable when it
    /// carries the command line it was launched with (which is exactly what re-launching it needs) and yields no
    /// dirty state.
    /// </summary>
    public interface ITabContentDescriptorProvider
    {
        /// <summary>
        /// Attempts to describe a tab. A tab without a descriptor is skipped by the sessions service — it could not
        /// be reconstructed from anything the host knows about it.
        /// </summary>
        /// <param name="tab">The tab abstraction being saved.</param>
        /// <param name="descriptor">Receives the tab's restorability and dirty state when it is restorable.</param>
        /// <precondition>
        /// <paramref name="tab"/> is non-null and owned by the session currently being saved.
        /// </precondition>
        /// <postcondition>
        /// Returns false when the tab is not restorable; otherwise returns true and assigns the tab's host-visible
        /// restore descriptor to <paramref name="descriptor"/>.
        /// </postcondition>
        /// <returns>True when the tab should be recorded; otherwise false.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="tab"/> is null.</exception>
        bool TryDescribe(ITabSessionTab tab, out TabContentDescriptor descriptor);
    }
}
