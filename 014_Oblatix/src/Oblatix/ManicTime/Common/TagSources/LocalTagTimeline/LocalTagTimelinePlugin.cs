/*
 * Wires the local tag timeline source into the application when the plugin loads. It registers the
 * repository, the SQL commands and the tag cleaner, and registers the resolved tag source under
 * its fixed id. Once the tag source service has initialized, it creates a default instance of that
 * source if none exists yet.
 */
using System.Linq;
using Oblatix.ManicTime.Shared.Ioc;
using Oblatix.ManicTime.Shared.Plugins;
using TagPlugins.LocalTagTimeline;

namespace Oblatix.ManicTime.Common.TagSources.LocalTagTimeline
{
    [Plugin]
    public class LocalTagTimelinePlugin
    {
        private readonly TagSourceService tagSourceService;
        private readonly IServiceLocator serviceLocator;

        public LocalTagTimelinePlugin(IServiceRegistry serviceRegistry, IEventHub eventHub, TagSourceService tagSourceService, IServiceLocator serviceLocator)
        {
            this.tagSourceService = tagSourceService;
            this.serviceLocator = serviceLocator;
            // The tag source resolved below needs the repository, which in turn needs the command
            // implementation, so both registrations come before that resolve.
            serviceRegistry.RegisterInstance<LocalTagTimelineRepository>();
            serviceRegistry.RegisterInstance<SqlLocalTagTimelineCommands, IDbLocalTagTimelineCommands>();
            tagSourceService.RegisterTagSource("ManicTime.TagSource.LocalTagTimeline", serviceLocator.GetInstance<LocalTagTimelineTagSource>());
            eventHub.Subscribe<TagSourceServiceInitializedEvent>(this.OnTagSourceServiceInitialized);

            serviceRegistry.RegisterInstance<TagCleaner>();
            // Resolved only for its side effect: the cleaner subscribes to commit events in its
            // constructor.
            serviceLocator.GetInstance<TagCleaner>();
        }

        private void OnTagSourceServiceInitialized(TagSourceServiceInitializedEvent subject)
        {
            // All returns true on an empty list, so with no instances at all a default one is
            // created; entries without a tag source never count as a match.
            if (subject.TagSourceInstances.All(t => t.TagSource == null || t.TagSource.ServiceInfo.Id != "ManicTime.TagSource.LocalTagTimeline"))
            {
                // SingleOrDefault throws if two registered sources share this id.
                var tagSource = this.tagSourceService.GetTagSources().SingleOrDefault(ts => ts.ServiceInfo.Id == "ManicTime.TagSource.LocalTagTimeline");
                if (tagSource != null)
                {
                    tagSourceService.SaveTagSourceInstance(TagSourceInstance.CreateNew(tagSource, "Local Tag Timeline", null, false, null));
                }
            }
        }
    }
}
