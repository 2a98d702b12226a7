using System;
using System.Collections.Generic;

namespace GalsaNex
{
	/// <summary>
	/// Meshing, solving and mesh checks are defined here; defaults cover cases without directions,
	/// cell estimates or solver checks.
	/// </summary>
	public interface IRunnableCase : IEngineConfiguredCase
	{
		/// <summary>
		/// Runs the mesh pipeline for this case. <paramref name="parallel"/> is the first
		/// runtime argument and selects the MPI path where implemented.
		/// </summary>
		/// <returns>normalised OpenFOAM log text.</returns>
		string RunMeshing (bool parallel, bool headless = false, int timeoutMinutes = 120);

		/// <summary>
		/// Runs the solve for this case. <paramref name="parallel"/> is the first runtime
		/// argument, <paramref name="directionIndex"/> the second; -1 leaves the case's
		/// <c>ActiveDirection</c> untouched (the interactive behaviour).
		/// </summary>
		string RunSimulation (bool parallel, int directionIndex = -1, bool headless = false, int timeoutMinutes = 240);

		/// <summary>
		/// Wind direction labels (degrees) of the case's directional seeds. Empty for cases
		/// without directional seeds.
		/// </summary>
		IReadOnlyList<string> DirectionLabels => Array.Empty<string> ();

		/// <summary>
		/// The engine the case runs under: BlueCFD on Windows, the containerised engine elsewhere.
		/// </summary>
		OpenFoamEngine IEngineConfiguredCase.Engine => System.OperatingSystem.IsWindows ()
			? OpenFoamEngine.BlueCFD
			: OpenFoamEngine.Containerized;

		/// <summary>
		/// Whether the solver the next run needs is installed on this machine; the reason says
		/// why not. True by default.
		/// </summary>
		bool IsSolverInstalled (out string reason)
		{
			// The default assumes the solver is present and gives an empty reason.
			reason = string.Empty;
			return true;
		}

		/// <summary>
		/// The cores the solver will run on: 1 for a serial run, 0 (unknown) for a parallel one
		/// by default.
		/// </summary>
		int PlannedCpus (bool parallel) => parallel ? 0 : 1;

		/// <summary>
		/// The estimated cell count of the case's mesh before it is built. 0 by default.
		/// </summary>
		long EstimatedCells => 0L;

		/// <summary>
		/// The cells of the finished <c>constant/polyMesh</c>, or 0 when there is none yet.
		/// </summary>
		long MeshedCells => 0L;

		/// <summary>
		/// The direction folders the preflight touches. Empty by default.
		/// </summary>
		IReadOnlyList<string> PreflightDirectories => Array.Empty<string> ();

		/// <summary>Number of wind directions discovered for a directional case.</summary>
		int DirectionCount => 1;

		/// <summary>
		/// Meshing gets half the given budget, e.g. 180 of 360 minutes, while the solve always gets
		/// 240 minutes, whatever is passed.
		/// </summary>
		string RunMeshAndSimulate(bool parallel, int directionIndex = -1, int timeoutMinutes = 360) =>
			this.RunMeshing(parallel, headless: true, timeoutMinutes / 2)
			+ System.Environment.NewLine
			+ this.RunSimulation(parallel, directionIndex, false, 240);

		/// <summary>
		/// Whether this machine can run the case; the reason says why not.
		/// </summary>
		bool IsEngineAvailable (out string reason);

		/// <summary>
		/// Runs checkMesh on the case and returns the normalised log text.
		/// <paramref name="regionName"/> selects a region of a multi-region case; null is the
		/// single-region case.
		/// </summary>
		string RunCheckMesh (string? regionName = null, int timeoutMinutes = 10);
	}
}
