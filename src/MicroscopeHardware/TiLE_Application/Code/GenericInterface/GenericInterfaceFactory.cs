/*
 * Turns a detector plugin's assembly path into a live IAutomationActivity object by reflection.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using RENDARIO.Applications.GenericInterface.Version2;

namespace RENDARIO.Applications.GenericInterfaceFactory
{
    public class GenericInterfaceFactory
    {
        // Loads the assembly at that path and creates its public class that implements IAutomationActivity.
        public IAutomationActivity CreateAutomationActivity(string assemblyPath)
        {
            // A relative path is resolved against the process's current directory before loading.
            var assembly = Assembly.LoadFrom(Path.GetFullPath(assemblyPath));
            // Only exported, concrete classes qualify; if several do, the first in the assembly's
            // type order is taken.
            var activityType = assembly.GetExportedTypes().FirstOrDefault(t => t.IsClass && !t.IsAbstract && typeof(IAutomationActivity).IsAssignableFrom(t));
            if (activityType == null)
            {
                throw new InvalidOperationException("No class in " + assemblyPath + " implements IAutomationActivity.");
            }
            // The class needs a public parameterless constructor, or Activator throws here.
            return (IAutomationActivity) Activator.CreateInstance(activityType);
        }
    }
}
