using System.Collections.Generic;
using ZalraRia.Saga.Conversion;

namespace YamlConfig
{
    /// A data family's model, read from YAML text: one text, or the family's layers in order,
    /// each read over what the earlier ones gave. What could not be read is listed in
    /// <c>Errors</c>; a model with errors is not applied.
    public abstract class YamlModel
    {
        private readonly List<string> errors = new List<string>();

        public IReadOnlyList<string> Errors
        {
            get { return errors; }
        }

        public void Load(string text)
        {
            LoadAll(new[] { new KeyValuePair<string, string>("", text) });
        }

        /// <summary>
        /// Each layer is keyed by its name, which prefixes its errors: "Saga.Forage.yml: line 3:
        /// ...". A layer with syntax errors still gives what MiniYaml read of it.
        /// </summary>
        public void LoadAll(IEnumerable<KeyValuePair<string, string>> texts)
        {
            foreach (KeyValuePair<string, string> text in texts)
            {
                List<string> found = new List<string>();
                YamlNode root = MiniYaml.Parse(text.Value, found);
                Read(root, found);
                foreach (string error in found)
                {
                    errors.Add(text.Key.Length > 0 ? text.Key + ": " + error : error);
                }
            }
        }

        /// Reads one layer's top map, adding what it refuses to <c>errors</c>.
        protected abstract void Read(YamlNode root, List<string> errors);
    }
}
