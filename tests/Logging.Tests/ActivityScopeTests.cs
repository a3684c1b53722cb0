/*
 * Checks four things: the layout set up by ActivityLogging writes the current activity id, an
 * ActivityScope sets that id for its lifetime, a nested scope created without an id leaves the
 * outer id in place once disposed, and after the outer scope the id reads as Guid.Empty.
 */
using System;
using System.Linq;
using Logging;
using NLog;
using NLog.Config;
using NLog.Targets;
using Xunit;

namespace Logging.Tests
{
    public class ActivityScopeTests
    {
        [Fact]
        public void ScopeSetsTheIdThatTheLayoutWritesAndRestoresItOnDispose()
        {
            ActivityLogging.SetupActivityIdLayout();
            var memory = new MemoryTarget { Layout = "${activityId} ${message}" };
            var configuration = new LoggingConfiguration();
            configuration.AddRuleForAllLevels(memory);
            LogManager.Configuration = configuration;
            var logger = LogManager.GetLogger("test");

            var id = Guid.NewGuid();
            using (var outer = new ActivityScope(id))
            {
                logger.Info("inside");
                // Nothing is logged inside this scope; only the restore on its disposal is under
                // test.
                using (new ActivityScope())
                {
                }
                logger.Info("after nested");
            }
            logger.Info("outside");

            Assert.Contains($"{id} inside", memory.Logs);
            Assert.Contains($"{id} after nested", memory.Logs);
            Assert.Equal($"{Guid.Empty} outside", memory.Logs.Last());
        }
    }
}
