/*
 * Picks a synchronization journal mode: RAM or one of two disk modes.
 */
namespace MiveRel.Service.Client.Common.Types
{
    public enum SyncJournalMode
    {        
        RAM,  //0
        
        DiskFailure,  //1
        
        DiskContinuous //2
    }
}
