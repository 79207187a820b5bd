/*
 * Maps TypeInfo records to TypeInfoVM view models field by field, either one at a time or over a
 * sequence, and turns Type references into full-name strings.
 */
using Briraria.Platform.Daemon.Controllers.ViewModels;
using Briraria.Platform.Daemon.Types;
using System.Collections.Generic;

namespace Briraria.Platform.Daemon.Extensions
{
    public static class TypeInfoExtension
    {
        public static TypeInfoVM GetViewModel(this TypeInfo typeInfo)
        {
            // Type is dereferenced directly, so it must not be null. If either configuration type
            // is null, its name is null too. All other values are assigned unchanged.
            return new TypeInfoVM
            {
                Name = typeInfo.Name,
                LibrayVersion = typeInfo.LibrayVersion,
                LibraryName = typeInfo.LibraryName,
                Group = typeInfo.Group,
                TypeName = typeInfo.Type.FullName,
                DefaultConfigurationTypeName = typeInfo.DefaultConfigurationType?.FullName,
                JobConfigurationTypeName = typeInfo.JobConfigurationType?.FullName,
                MultiInstance = typeInfo.MultiInstance,
                Kind = typeInfo.Kind,
                DaemonConfigType = typeInfo.DaemonConfigType,
                Flags = typeInfo.Flags,
                KindObjects = typeInfo.KindObjects,
                BrokerOperationType = typeInfo.BrokerOperationType
            };
        }

        public static IEnumerable<TypeInfoVM> GetViewModel(this IEnumerable<TypeInfo> typeInfos)
        {
            // Enumerates the input once into a list, so the result is a fixed snapshot rather than
            // a deferred query; an empty input gives an empty list.
            var vms = new List<TypeInfoVM>();
            foreach (var item in typeInfos)
                vms.Add(item.GetViewModel());
            return vms;
        }
    }
}
