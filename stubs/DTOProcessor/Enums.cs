// Stand-in for the host framework's message bus (DTOProcessor): replacement written for this project.

namespace DTOProcessor
{
    /// <summary>
    /// Where a DTO is in its round trip. The code names one value in several vocabularies, so the
    /// later names are aliases of the first four; Aborted is the value of a new DTO.
    /// </summary>
    public enum Mode
    {
        Aborted = 0,
        ToBeProcessed,
        Processed,
        Control,
        Request = ToBeProcessed,
        State = ToBeProcessed,
        Response = Processed,
        REPLAY = Processed,
        LIVE = Control
    }

    public enum Verb
    {
        Get,
        Write,
        CREATE,
        RESPONSE,
        Register,
        Unsubscribe
    }

    public enum TemporalProcessing
    {
        DISCARD_UNHANDLED,
        OnlyLive,
        RequestItemLaterOnly
    }
}
