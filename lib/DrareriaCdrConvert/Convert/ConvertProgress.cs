namespace DrareriaCdrConvert.Convert
{
    /// <summary>Where a conversion is: its phase and how far (0 to 100) into that phase.</summary>
    public class ConvertProgress
    {
        public ConvertProgress(ConvertPhase phase, int percent)
        {
            Phase = phase;
            Percent = percent;
        }

        public ConvertPhase Phase { get; }

        public int Percent { get; }
    }
}
