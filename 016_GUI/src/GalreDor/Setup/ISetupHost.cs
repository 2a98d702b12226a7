namespace GalreDor.Setup;

/// <summary>Where the setup window reports what it does: Rhino's command line, or stderr with no host.</summary>
public interface ISetupHost
{
    void Log(string line);
}
