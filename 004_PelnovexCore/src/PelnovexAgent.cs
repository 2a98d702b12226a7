namespace Pelnovex.Core;

/// <summary>The desktop assistants a Pelnovex session can be opened in.</summary>
public enum PelnovexAgent
{
    Codex,
    Claude,
    Antigravity
}

/// <summary>The skill the assistant is told to use; also the folder it is provisioned under.</summary>
public static class PelnovexSkill
{
    public const string Name = "pelnovex";
}
