namespace QuareFen.DockHost.Presentation.Session
{
    /// <summary>
    /// The <see cref="ITabContentDescriptorProvider"/> the windows manager falls back to when none is supplied: a
    /// tab that carries the command line it was launched with can be re-launched with it verbatim, so it is always
    /// restorable; a tab without one cannot be reconstructed and is skipped. Dirty state cannot be known for a tab
    /// the host never reaches into, so it is always reported as not dirty.
    /// </summary>
    public sealed class DefaultTabContentDescriptorProvider : ITabContentDescriptorProvider
    {
        /// <inheritdoc />
        /// <exception cref="ArgumentNullException"><paramref name="tab"/> is null.</exception>
        public bool TryDescribe(ITabSessionTab tab, out TabContentDescriptor descriptor)
        {
            ArgumentNullException.ThrowIfNull(tab);

            // Only null means "not restorable". An empty command line is still described and
            // therefore still recorded.
            if (tab.CommandLine == null)
            {
                descriptor = default;
                return false;
            }

            // Dirty state is always false here, because the host has no way to ask the document.
            descriptor = new TabContentDescriptor(isDirty: false);
            return true;
        }
    }
}
