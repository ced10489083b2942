/*
 * Pairs a parsed map with an optional folder.
 */
namespace SolbeVel.Map;
public sealed class ScriptMap{public OlsMap Map{get;internal set;}=null!;public string? Folder{get;internal set;}}
