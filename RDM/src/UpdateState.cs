namespace RDM
{
     /// <summary>
     /// Per-device firmware-transfer progress, moving from SCHEDULED through the FTC_WAIT steps to
     /// SUCCESS or ERROR.
     /// </summary>
     public enum UpdateState
    {
        NONE,
        SCHEDULED, //The FTC has been scheduled for this device
        FTC_WAIT_FOR_INITIATE, //waiting for initiate response
        UPDATING, //We are actually beeing updated
        FTC_WAIT_FOR_VALIDATION, //We have sent the file
        FTC_WAIT_FOR_COMMIT, //We have sent the Commit Message
        SUCCESS,
        ERROR,
    }
}
