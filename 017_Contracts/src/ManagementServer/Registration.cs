/*
 * Registration payload that wraps a new spooler agent for the given GUID.
 */
using System;

namespace Contracts.ManagementServer
{
    public class Registration
    {
        public readonly SpoolerAgent Agent;

        public Registration(Guid guid)
        {
            Agent = new SpoolerAgent(guid);
        }
    }
}
