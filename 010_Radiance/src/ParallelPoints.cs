/*
 * Splits the range 0..count into fixed-size chunks that worker threads claim through a shared
 * atomic counter, so faster threads take more chunks. Each thread sums its chunks' results locally
 * and adds them to the shared total once; the first exception is kept and rethrown only after
 * every thread has joined.
 */
using System;
using System.Threading;

namespace Radiance;

/// <summary>
/// Splits a range of points into chunks, runs them on one worker thread per processor and sums what the chunks return.
/// </summary>
internal static class ParallelPoints {
	const int ChunksPerWorker = 16;

	public static long Run (int count, Func<int, int, long> body, CancellationToken ct = default) {
		if (count <= 0)
			return 0;

		int workers = Math.Max (1, Math.Min (Environment.ProcessorCount, count));
		if (workers == 1) {
			ct.ThrowIfCancellationRequested ();
			return body (0, count);
		}

		// About sixteen chunks per worker; for example 1000 points on 4 workers gives 1000 / 64 =
		// 15 points per chunk.
		int chunk = Math.Max (1, count / (workers * ChunksPerWorker));
		int nextChunk = -1;
		long total = 0;
		Exception? failure = null;

		var threads = new Thread[workers];
		for (int w = 0; w < workers; w++) {
			threads[w] = new Thread (() => {
				long local = 0;
				try {
					while (true) {
						// The counter starts at -1, so the first claim is chunk 0; the long
						// multiply keeps index × chunk from overflowing int.
						long start = (long) Interlocked.Increment (ref nextChunk) * chunk;
						if (start >= count)
							break;

						ct.ThrowIfCancellationRequested ();
						local += body ((int) start, (int) Math.Min (count, start + chunk));
					}
				} catch (Exception ex) {
					// Only the first failure is kept; the other workers keep claiming chunks until
					// the range is exhausted.
					Interlocked.CompareExchange (ref failure, ex, null);
				}
				Interlocked.Add (ref total, local);
			}) {
				IsBackground = true,
				Name = "GalreDor sun hours " + w,
			};
			threads[w].Start ();
		}

		foreach (Thread thread in threads)
			thread.Join ();

		if (failure is not null) {
			if (failure is OperationCanceledException)
				throw new OperationCanceledException (ct);
			throw new InvalidOperationException ("The sun-hours sweep failed: " + failure.Message, failure);
		}

		return total;
	}
}
