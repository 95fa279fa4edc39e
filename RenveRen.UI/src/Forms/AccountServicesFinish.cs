namespace RenveRen.UI.Forms
{
    /// <summary>How AccountServicesForm ended; reported once through its Finished event.</summary>
    public enum AccountServicesFinish { Completed, ContinuedAfterPartial, SavedForLater, ClosedWithoutSaving, InitialSkipped }
}
