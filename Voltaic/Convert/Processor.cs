namespace Voltaic.Convert
{
    /// <summary>
    /// What is running the current stage, so checkProgress knows where the percentage comes from.
    /// </summary>
    enum Processor
    {
        NONE,
        FFMPEG,
        ASFMUXER,
        NATIVEAVCHD,
        WMENCODER
    }
}
