/*
 * Wraps a document path as a result factory whose Create builds a new scope source for that path,
 * with null as its second argument.
 */
using ZalmeZa.Documents;

    public class DocumentTarget : IResultFactory
    {
        private readonly DocumentPath _FilePath;

        public DocumentTarget(DocumentPath filePath)
        {
            _FilePath = filePath;
        }

        public DocumentPath DocumentPath => _FilePath;

        public DocumentScopeSource Create()
        {
            return new DocumentScopeSource(DocumentPath, null);
        }
    }
