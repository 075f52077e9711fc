// Stand-in for the client's start of its plug-in services: one container serving the registries,
// the timeline factories, the translator and the password encryptor to the plug-ins.
using System;
using System.IO;
using Oblatix.ManicTime.Client.ActivityTimelines;
using Oblatix.ManicTime.Client.Main.Plugins;
using Oblatix.ManicTime.Plugins;
using Oblatix.ManicTime.Plugins.Timelines;
using Oblatix.ManicTime.Common;
using Oblatix.ManicTime.Common.ActivityTimelines.Activities;
using Oblatix.ManicTime.Common.ActivityTimelines.DeletedEntities;
using Oblatix.ManicTime.Common.ActivityTimelines.Folders;
using Oblatix.ManicTime.Common.ActivityTimelines.GroupLists;
using Oblatix.ManicTime.Common.ActivityTimelines.Groups;
using Oblatix.ManicTime.Common.ActivityTimelines.Timelines;
using Oblatix.ManicTime.Common.DataAccess;
using Oblatix.ManicTime.Common.DocumentDb;
using Oblatix.ManicTime.Common.Infrastructure.UnitOfWork;
using Oblatix.ManicTime.Common.Servers;
using Oblatix.ManicTime.Common.Servers.Repositories;
using Oblatix.ManicTime.Common.TagSources;
using Oblatix.ManicTime.Plugins.GroupLists;
using Oblatix.ManicTime.Shared.Database;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Ioc;

namespace Oblatix.ManicTime.Client
{
    public static class ClientHost
    {
        public static ServiceContainer CreateContainer(string dataDir, string databaseFile = null)
        {
            var container = new ServiceContainer();
            var timelineTypeRegistry = new TimelineTypeRegistry();
            var sourceTypeRegistry = new SourceTypeRegistry();
            var dayCommandRegistry = new DayCommandRegistry();
            var dayToolbarRegistry = new DayToolbarRegistry();
            container.RegisterInstance<IGlobalAppSettingsSnapshot>(new GlobalAppSettingsSnapshot(dataDir));
            container.RegisterInstance(timelineTypeRegistry);
            container.RegisterInstance<ITimelineTypeRegistry>(timelineTypeRegistry);
            container.RegisterInstance(sourceTypeRegistry);
            container.RegisterInstance<ISourceTypeRegistry>(sourceTypeRegistry);
            container.RegisterInstance(dayCommandRegistry);
            container.RegisterInstance<IDayCommandRegistry>(dayCommandRegistry);
            container.RegisterInstance(dayToolbarRegistry);
            container.RegisterInstance<IDayToolbarRegistry>(dayToolbarRegistry);
            container.RegisterInstance<ITranslator>(new Translator());
            container.RegisterInstance<IPasswordEncryptor>(new PasswordEncryptor());
            var commands = new SqlActivityTimelineCommands();
            container.RegisterInstance<IDatabaseManager>(new DatabaseManager());
            container.RegisterInstance<IDbConnectionPool>(new ClientDatabaseConnectionPool(databaseFile ?? Path.Combine(dataDir, "ManicTime.db")));
            container.RegisterInstance<IEventHub>(new EventHub());
            container.RegisterInstance<ITagSourceCache>(new TagSourceCache());
            var serverRepository = new ServerRepository();
            container.RegisterInstance(serverRepository);
            container.RegisterInstance<IServerRepository>(serverRepository);
            container.RegisterInstance<IWebClientService>(new WebClientService());
            container.RegisterInstance<IDbCommandFactory>(new DbCommandFactory());
            container.RegisterInstance<Func<IUnitOfWork>>(() => new UnitOfWork());
            container.RegisterInstance<IDbActivityCommands>(commands);
            container.RegisterInstance<IDbGroupCommands>(commands);
            container.RegisterInstance<IDbGroupListCommands>(commands);
            container.RegisterInstance<IDbFolderCommands>(commands);
            container.RegisterInstance<IDbDeletedEntityCommands>(commands);
            container.RegisterInstance<IDbTimelineCommands>(commands);
            container.RegisterInstance<IDbDocumentCommands>(commands);
            container.RegisterInstance<ITimelineFactory>(new TimelineFactory(timelineTypeRegistry));
            container.RegisterInstance<ITimelineEntityFactory>(new TimelineEntityFactory(timelineTypeRegistry));
            container.RegisterInstance<IDbGateway>(container.Build<DbGateway>());
            container.RegisterInstance<ITimelineRepository>(container.Build<TimelineRepository>());
            container.RegisterInstance<IGroupRepository>(container.Build<GroupRepository>());
            container.RegisterInstance<IGroupListRepository>(container.Build<GroupListRepository>());
            container.RegisterInstance(container.Build<TagSourceService>());
            return container;
        }
    }
}
