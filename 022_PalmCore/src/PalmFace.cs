namespace Palm.Core;

/// <summary>One face of a box-shaped element.</summary>
public enum PalmFace { West, East, South, North, Top, Bottom }
