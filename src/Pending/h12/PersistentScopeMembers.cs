namespace ZalmeZa.Parsing.SemanticOutline
{
    // The member src/Contracts/WaitingMembers.cs holds under #if CONTRACT_MEMBERS, live now that
    // PersistentScopeOrigin exists (drop one of the two when the contract members are switched on).
    public partial class PersistentScope
    {
        public PersistentScopeOrigin Origin;
    }
}
