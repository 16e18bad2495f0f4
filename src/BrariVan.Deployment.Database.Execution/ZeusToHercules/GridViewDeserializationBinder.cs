/*
 * Maps type references found while deserializing stored grid view layouts. Types from assemblies
 * whose names begin with the old controls prefix are looked up in the renamed controls assembly,
 * and their type names are rewritten when they begin with the old namespace. All other types are
 * looked up only in the core library, and a type found in neither place stops deserialization with
 * an exception.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;

namespace BrariVan.Deployment.Database.Execution.ZeusToHercules
{
    public sealed class GridViewDeserializationBinder : SerializationBinder
    {
        /// <summary>
        /// Remapping starts only on a prefix match, but Replace swaps every occurrence in the name,
        /// and any text after the prefix, such as version parts, is kept.
        /// </summary>
        private const string OldAssemblyNamespace = "Quariza.BrariVan.Application.Framework.WinForms.Controls";
        private const string NewAssemblyNamespace = "BrariVan.Application.Framework.WinForms.Controls";

        private const string OldTypeNamespace = "Quariza.BrariVan.Application.Framework.WinForms";
        private const string NewTypeNamespace = "BrariVan.Application.Framework.WinForms";

        public override Type BindToType(string assemblyName, string typeName)
        {
            Type returnObjType = null;
            if (assemblyName.StartsWith(OldAssemblyNamespace))
            {
                Utility.Common.Logging.Log.Info("Old assembly name: " + assemblyName);
                assemblyName = assemblyName.Replace(OldAssemblyNamespace, NewAssemblyNamespace);
                Utility.Common.Logging.Log.Info("New assembly name: " + assemblyName);

                if (typeName.StartsWith(OldTypeNamespace))
                {
                    Utility.Common.Logging.Log.Info("Old type name: " + typeName);
                    typeName = typeName.Replace(OldTypeNamespace, NewTypeNamespace);
                    Utility.Common.Logging.Log.Info("New type name: " + typeName);
                }
                // The assembly is loaded by its simple name alone, so the version and culture in
                // the rewritten name appear only in the log and the error text.
                AssemblyName newAssemblyName = new AssemblyName();
                newAssemblyName.Name = NewAssemblyNamespace;
                Assembly newAssembly = Assembly.Load(newAssemblyName);
                // GetType with false returns null instead of throwing when the type is absent, and
                // the check below turns that null into a SerializationException.
                returnObjType = newAssembly.GetType(typeName, false);
            }
            else returnObjType = typeof(object).Assembly.GetType(typeName, false);

            // Only the types above and those of the core library are bound: a null would let the formatter bind any type.
            if (returnObjType == null)
                throw new SerializationException(String.Format("Type {0}, {1} is not allowed in a grid view layout.", typeName, assemblyName));

            return returnObjType;
        }
    }
}
