/*
 * Defines the JSON-bound request shapes: a flat request that carries every field any request kind
 * may use, plus the node, per-input value and edge records that a graph request lists. Nodes and
 * edges refer to one another through Alias strings. The three graph types use a camelCase naming
 * strategy, while PelnovexRequest declares none of its own.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Pelnovex.Core
{
    // One node of an authored graph: an instance of a cataloged component,
    // optionally positioned on the live canvas.
    [JsonObject(NamingStrategyType = typeof(Newtonsoft.Json.Serialization.CamelCaseNamingStrategy))]
    public sealed class PelnovexGraphNode
    {
        /// <summary>
        /// A handle local to one request; edges name a node through their FromAlias and ToAlias.
        /// </summary>
        public string Alias { get; set; }
        public string ComponentId { get; set; }
        /// <summary>
        /// Nullable, so a node may omit either coordinate or both. Under camelCase the JSON keys
        /// are "x" and "y".
        /// </summary>
        public float? X { get; set; }
        public float? Y { get; set; }
        public string NickName { get; set; }
        /// <summary>
        /// Value, Minimum and Maximum stay strings next to ValueType, leaving their parsing to
        /// whichever code reads ValueType.
        /// </summary>
        public string ValueType { get; set; }
        public string Value { get; set; }
        public string Minimum { get; set; }
        public string Maximum { get; set; }
        public int? DecimalPlaces { get; set; }
        /// <summary>
        /// Each entry repeats the node's value fields for the single input named by its Input. The
        /// list is null when the JSON omits it.
        /// </summary>
        public List<PelnovexGraphInputValue> InputValues { get; set; }
    }

    /// <summary>
    /// Same value fields as a node, limited to one named input.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(Newtonsoft.Json.Serialization.CamelCaseNamingStrategy))]
    public sealed class PelnovexGraphInputValue
    {
        public string Input { get; set; }
        public string ValueType { get; set; }
        public string Value { get; set; }
        public string Minimum { get; set; }
        public string Maximum { get; set; }
        public int? DecimalPlaces { get; set; }
    }

    // A wire between two nodes.
    [JsonObject(NamingStrategyType = typeof(Newtonsoft.Json.Serialization.CamelCaseNamingStrategy))]
    public sealed class PelnovexGraphEdge
    {
        /// <summary>
        /// Each end of the wire is given by an alias plus a name and/or a parameter id. All of
        /// these are plain strings, and any of them may be null.
        /// </summary>
        public string FromAlias { get; set; }
        public string FromOutput { get; set; }
        public string FromParameterId { get; set; }
        public string ToAlias { get; set; }
        public string ToInput { get; set; }
        public string ToParameterId { get; set; }
        /// <summary>
        /// False unless the JSON sets it.
        /// </summary>
        public bool ReplaceExistingSources { get; set; }
    }

    /// <summary>
    /// One flat shape serves every Kind; fields a kind does not use stay null or at their defaults.
    /// </summary>
    public sealed class PelnovexRequest
    {
        public string Id { get; set; }
        public string Kind { get; set; }
        public string Template { get; set; }
        public string FilePath { get; set; }
        public string Units { get; set; }
        public string TargetParameterId { get; set; }
        public string ComponentId { get; set; }
        /// <summary>
        /// Unlike the node coordinates, these are not nullable, so an absent X or Y reads as 0.
        /// </summary>
        public float X { get; set; }
        public float Y { get; set; }
        public List<string> ObjectIds { get; set; }
        public string TargetObjectId { get; set; }
        public string Value { get; set; }
        public string ValueType { get; set; }
        public string Minimum { get; set; }
        public string Maximum { get; set; }
        public int? DecimalPlaces { get; set; }
        public bool Overwrite { get; set; }
        public string SourceParameterId { get; set; }
        public bool ReplaceExistingSources { get; set; }
        public string Mapping { get; set; }
        public bool? Simplify { get; set; }
        public bool? Reverse { get; set; }
        public string NickName { get; set; }
        public bool? Enabled { get; set; }
        public bool? Preview { get; set; }
        public float? PivotX { get; set; }
        public float? PivotY { get; set; }
        public List<PelnovexGraphNode> Nodes { get; set; }
        public List<PelnovexGraphEdge> Edges { get; set; }
        public float? HorizontalGap { get; set; }
        public float? VerticalGap { get; set; }
        public bool Redo { get; set; }
        public int? MaxItems { get; set; }
        public int? Width { get; set; }
        public int? Height { get; set; }
        public string Viewport { get; set; }
        public bool? ZoomToPreview { get; set; }
        public bool? ShowGrid { get; set; }
        public string RequestedAt { get; set; }
        public string Source { get; set; }
        public string TargetBridgeId { get; set; }
        /// <summary>
        /// Never read from or written to JSON, so it only ever holds a value assigned in process.
        /// </summary>
        [JsonIgnore]
        public string ProcessingPath { get; set; }
    }
}
