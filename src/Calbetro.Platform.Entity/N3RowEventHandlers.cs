namespace Calbetro.Platform.Entity
{
    /// <summary>
    /// Handler signature for the row-updating event.
    /// </summary>
    internal delegate void N3RowUpdatingEventHandler(object sender, N3RowUpdatingEventArgs e);

    /// <summary>
    /// Handler signature for the row-updated event.
    /// </summary>
    internal delegate void N3RowUpdatedEventHandler(object sender, N3RowUpdatedEventArgs e);
}
