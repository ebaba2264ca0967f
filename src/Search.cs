    /// <summary>
    /// Result factory that stores a ready scope source and returns that same instance from every
    /// Create call.
    /// </summary>
    public class LocationTarget : IResultFactory
    {
        private readonly DocumentScopeSource _Location;

        public LocationTarget(DocumentScopeSource location)
        {
            _Location = location;
        }

        public DocumentScopeSource Location => _Location;

        public DocumentScopeSource Create()
        {
            return Location;
        }
    }
