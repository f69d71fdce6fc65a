/*
 * Carries the outcome of an import preview: the converted config, YAML text by key, and warnings.
 * Its setters and other fields are internal, so only this assembly fills them.
 */
using System.Collections.Generic;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Saga.Runtime;

public sealed class SagaImportPreview
{
    internal ConfigConverter Converter;
    internal readonly Dictionary<string, string> Sources = new();
    internal string Source = "";
    public ConversionPreview Config { get; internal set; }
    public IReadOnlyDictionary<string, string> Yaml { get; internal set; }
    public IReadOnlyList<string> Warnings { get; internal set; }
}
