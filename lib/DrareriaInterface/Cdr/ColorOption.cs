namespace DrareriaInterface.Cdr
{
    /// <summary>A named colour offered for dimension annotations.</summary>
    public class ColorOption
    {
        public ColorOption(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public string Value { get; }

        public override string ToString()
        {
            return Name;
        }
    }
}
