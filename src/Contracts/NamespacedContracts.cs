using ZalmeZa.Documents;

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
    // A reference to an outline node of a document, quoted into a snippet or merge.
    public partial class PersistentScope
    {
        public readonly DocumentPath Document;
        public readonly int InstanceCount;
        public readonly QualifiedTypeName Node;
        public readonly ReferencedNodeQuotingMode Mode;

        public PersistentScope(DocumentPath document, int instanceCount, QualifiedTypeName node, ReferencedNodeQuotingMode mode)
        {
            Document = document;
            InstanceCount = instanceCount;
            Node = node;
            Mode = mode;
        }
    }

    // How much of the surroundings of a referenced node gets quoted.
    public abstract class ReferencedNodeQuotingMode
    {
        public class Brief : ReferencedNodeQuotingMode { }

        public class Full : ReferencedNodeQuotingMode
        {
            public QuotingParameters Parameters;
        }

        public struct QuotingParameters
        {
            public bool IncludeCondensedSiblings;
            public bool IncludeImportStatements;
        }
    }
}
