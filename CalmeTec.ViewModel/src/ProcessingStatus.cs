/*
 * Stages of one image's processing, set and polled by the main view model.
 */
using CalmeTec.Core;

namespace CalmeTec.ViewModel
{
    public enum ProcessingStatus
    {
        NotStarted,
        InProgress,
        Finished,
        Error
    }
}
