/*
 * Builds one process-wide Autofac container on first demand and hands out services from it.
 * ConfigureContainer and Resolve both go through GetContainer, which builds the container once
 * under a lock and caches it, so whichever is called first pays for the build and every later
 * caller shares the same container. Managers, file and serialization services and the subscription
 * pieces are singletons. Window, content and profile-list view models are created fresh on each
 * resolve, while ReferenceViewModel is shared. The code-pages encoding provider is registered
 * during the build, before anything is resolved.
 */
using Autofac;
using NORSAVAN.Common.IO.Directory;
using NORSAVAN.Common.IO.File;
using NORSAVAN.Common.Serialization;
using NORSAVAN.Library.Licensing;
using NORSAVAN.Library.Managers;
using NORSAVAN.Library.ViewModels.Common;
using NORSAVAN.Library.ViewModels.Altitude;
using NORSAVAN.Library.ViewModels.CurveDimension;
using NORSAVAN.Library.ViewModels.Dimension;
using NORSAVAN.Library.ViewModels.Line;
using NORSAVAN.Library.ViewModels.License;
using NORSAVAN.Library.ViewModels.Point;
using NORSAVAN.Library.ViewModels.Vertical;
using NORSAVAN.Model;
using NORSAVAN.Model.Licensing;
using NORSAVAN.Model.Managers;
using NORSAVAN.Model.Security;
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace NORSAVAN.Library.Autofac
{
    public static class AutofacConfig
    {
        /// <summary>
        /// Guards the build-once check so that two threads arriving together cannot each build a
        /// container.
        /// </summary>
        private static readonly object ContainerLock = new();
        private static IContainer _container;

        public static void ConfigureContainer()
        {
            GetContainer();
        }

        private static IContainer GetContainer()
        {
            lock (ContainerLock)
            {
                // The ??= operator builds only while _container is null. If BuildContainer throws,
                // nothing is assigned, so the next call tries the build again.
                return _container ??= BuildContainer();
            }
        }

        private static IContainer BuildContainer()
        {
            // Makes legacy code-page encodings available through Encoding.GetEncoding on .NET Core
            // and later. The registration applies to the whole process.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            var builder = new ContainerBuilder();
            
            builder.RegisterType<JsonSerializer>().SingleInstance();
            
            builder.RegisterType<DirectoryManager>()
                   .As<IDirectoryManager>().SingleInstance();

            builder.RegisterType<FileAccessLocker>().As<IFileAccessLocker>().SingleInstance();

            builder.RegisterType<StringFileManager>()
                   .As<IFileManager<string>>().SingleInstance();

            builder.RegisterType<DpapiCredentialProtector>()
                   .As<ICredentialProtector>().SingleInstance();
            builder.RegisterType<AuthenticationManager>().SingleInstance();
            builder.RegisterType<ProfileManager>().SingleInstance();
            builder.RegisterType<SettingsManager>().SingleInstance();

            // One registration exposed both as itself and as ISubscriptionApi, so resolving either
            // service returns the same single ApiManager.
            builder.RegisterType<ApiManager>()
                .AsSelf().As<ISubscriptionApi>().SingleInstance();

            builder.Register(_ => new DpapiSubscriptionStore(null))
                .As<ISubscriptionStore>().SingleInstance();

            // A delegate registration is used because the third constructor argument is a function
            // returning the computer id. The Lazy caches the first GetUUID result, so later calls
            // return that string without asking PluginManager again.
            builder.Register(c =>
            {
                // The computer id is resolved lazily, on first use.
                var computerId = new Lazy<string>(
                    c.Resolve<PluginManager>().GetUUID);

                return new SubscriptionManager(
                    c.Resolve<ISubscriptionApi>(),
                    c.Resolve<ISubscriptionStore>(),
                    () => computerId.Value);
            }).SingleInstance();

            builder.RegisterType<SubscriptionAccess>().SingleInstance();
            builder.RegisterType<PluginManager>().SingleInstance();

            // InstancePerDependency gives every Resolve call a new view model, so two open windows
            // never share one instance.
            builder.RegisterType<PointWindowViewModel>().InstancePerDependency();
            builder.RegisterType<PointContentViewModel>().InstancePerDependency();

            builder.RegisterType<LineWindowViewModel>().InstancePerDependency();
            builder.RegisterType<LineContentViewModel>().InstancePerDependency();

            builder.RegisterType<VerticalWindowViewModel>().InstancePerDependency();
            builder.RegisterType<VerticalContentViewModel>().InstancePerDependency();

            builder.RegisterType<AltitudeWindowViewModel>().InstancePerDependency();
            builder.RegisterType<AltitudeContentViewModel>().InstancePerDependency();

            builder.RegisterType<DimensionWindowViewModel>().InstancePerDependency();
            builder.RegisterType<DimensionContentViewModel>().InstancePerDependency();

            builder.RegisterType<CurveDimensionWindowViewModel>().InstancePerDependency();
            builder.RegisterType<CurveDimensionContentViewModel>().InstancePerDependency();

            builder.RegisterType<LicenseInfoWindowViewModel>().InstancePerDependency();
            builder.RegisterType<OfflineLicenseActivatorViewModel>().InstancePerDependency();

            builder.RegisterType<LayerViewModel>().InstancePerDependency();
            // Each closed generic type is its own registration. Only the six profile types listed
            // here are registered.
            builder.RegisterType<ProfileListViewModel<PointProfile>>().InstancePerDependency();
            builder.RegisterType<ProfileListViewModel<LineProfile>>().InstancePerDependency();
            builder.RegisterType<ProfileListViewModel<VerticalProfile>>().InstancePerDependency();
            builder.RegisterType<ProfileListViewModel<AltitudeProfile>>().InstancePerDependency();
            builder.RegisterType<ProfileListViewModel<DimensionProfile>>().InstancePerDependency();
            builder.RegisterType<ProfileListViewModel<CurveDimensionProfile>>().InstancePerDependency();

            // The one view model registered as a singleton, so every window that resolves it sees
            // the same instance.
            builder.RegisterType<ReferenceViewModel>().SingleInstance();

            return builder.Build();
        }

        /// <summary>
        /// Calling this before ConfigureContainer is allowed, because GetContainer builds the
        /// container on first use.
        /// </summary>
        public static T Resolve<T>() =>
                    GetContainer().Resolve<T>();

    }
}
