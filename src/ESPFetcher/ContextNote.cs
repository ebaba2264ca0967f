/// <summary>
/// A note attached to a build message. Format gives the kind, full location, symbol and name, and
/// BuildMessage.AppendTo writes this on the note's indented line. ToString puts a phrase chosen by
/// Kind before the name: Low gives "required from ", High gives "in ", Medium gives "first declared
/// ", and any other kind adds nothing.
/// </summary>
public struct ContextNote
{
    public Priority Kind;
    public FileLocation2 Location;
    public string Name;
    public string Symbol;

    public string Prefix
    {
        get
        {
            switch(Kind)
            {
                case Priority.Low:
                    return "required from ";
                case Priority.High:
                    return "in ";
                case Priority.Medium:
                    return "first declared ";
                default:
                    return "";
            }
        }
    }

    public string Format()
    {
        return string.Format("{0} {1} {2} {3}", Kind, Location.ToFullLocation(), Symbol, Name);
    }

    public override string ToString()
    {
        return Prefix + Name;
    }
}
