namespace DrareriaCdrConvert.Convert
{
    /// <summary>What to do when the converted file's name is already taken.</summary>
    public enum CdrVersion2
    {
        /// <summary>Replace the existing file.</summary>
        Overwrite,

        /// <summary>Leave it and do not convert.</summary>
        Skip,

        /// <summary>Write beside it under a numbered name.</summary>
        AddSequence,

        /// <summary>Create a new file under a numbered name (the toolbox's choice).</summary>
        FileCreateV1
    }
}
