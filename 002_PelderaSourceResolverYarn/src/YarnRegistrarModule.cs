/*
 * Registers every type in AssemblyAnchor's assembly under all its interfaces, one new instance per
 * resolve, and registers YarnDependencyResolver as an IDependencyResolver named after its class.
 */
using Autofac;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Yarn;

public sealed class YarnRegistrarModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterAssemblyTypes(typeof(AssemblyAnchor).Assembly).AsImplementedInterfaces().InstancePerDependency();
		builder.RegisterType<YarnDependencyResolver>().Named<IDependencyResolver>(nameof(YarnDependencyResolver));
	}
}
