namespace BSPEngine
{
    public class MCU { }
}

namespace MeldeTia.Components
{
    public class ComponentRegistrySnapshot
    {
        public class Component { }
        public class ProbingRule { }
    }
}

namespace ZalmeZa.Parsing
{
    public class SourceParseRequest { }
}

namespace ZalmeZa.Parsing.SemanticOutline
{
    public class PersistentScope { }

    public abstract class ReferencedNodeQuotingMode
    {
        public class Brief : ReferencedNodeQuotingMode { }
        public class Full : ReferencedNodeQuotingMode { }
    }
}
