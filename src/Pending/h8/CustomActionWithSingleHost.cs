// Pending (H2 owns CustomActionWithSingleHost and ModifiedEnvirionment): what CommandLineAction uses.
using System;
using System.Collections.Generic;

namespace ZalmeZa.Commands
{
    [Serializable]
    public abstract class CustomActionWithSingleHost
    {
        public RemoteHostSettings RemoteHost;
        public virtual int IconIndex => 0;
    }

    [Serializable]
    public class ModifiedEnvirionment
    {
        public List<string> Variables = new List<string>();
    }
}
