/*
 * Static facade over ModelRegistryBase. Registration and the available-model set pass straight
 * through to it, and each lookup also copies the base registry's LastUsedOptions into its own
 * property.
 */
using System.Collections.Generic;
using PointPairing.Registries;
using Proc_Data;

namespace PointPairing.PointCorrelationModels
{
    public static class ModelRegistry
    {
        public static Dictionary<string, object> LastUsedOptions { get; set; } = null;

        public static IPointCorrelationModel GetModel(string name)
        {
            System.Diagnostics.Debug.WriteLine($"Getting model with name {name}");
            var model = ModelRegistryBase.GetModel(name);
            // This copy happens on every lookup, even when no model is found.
            LastUsedOptions = ModelRegistryBase.LastUsedOptions;
            return model;
        }

        public static void RegisterModel(IPointCorrelationModel model)
        {
            Proc_Data.Log.Info($".ModelRegistryBase.RegisterModel", nameof(ModelRegistry));
            ModelRegistryBase.RegisterModel(model);
        }

        public static HashSet<IPointCorrelationModel> AvailableModels
        {
            get { return ModelRegistryBase.AvailableModels; }
        }
    }
}
