namespace SilverUtil.SilverEnvUtil
{
    /// <summary>Whether this machine can run the local inference modules, and if not, why.</summary>
    public enum LocalInferenceSupport
    {
        Supported,
        OsTooOld,
        Not64BitOs
    }
}
