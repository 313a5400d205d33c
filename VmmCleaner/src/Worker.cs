/*
 * Cleans a .vmm movie by first recording every chunk target named by its actors, their costume
 * changes, its TDT entries and its GGST backgrounds. It then drops each embedded expansion archive
 * that has zip data but none of whose top-level chunks is among those targets. The result is saved
 * as a new file next to the executable, leaving the input unchanged.
 */
using Ionic.Zip;
using Socrates;
using Socrates.IO;
using Socrates.Virtualization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace VmmCleaner
{
	static class Worker
	{
		/// <summary>
		/// Archive entries are matched against these after upper-casing their extension.
		/// </summary>
		static readonly string[] VALID_EXTENSIONS = ".3CN;.3TH;.CHK".Split(';');

		static internal void Process(string file, System.IO.TextWriter output = null)
		{
			if (Path.GetExtension(file).ToUpperInvariant() == ".VMM" && File.Exists(file))
			{
				var movie = new v3dmmMovie(file);

				if (output != null)
					output.WriteLine(string.Format("Processing: {0}", file));

				// Maps chunk quad to target ID to a count; later code checks only which keys
				// exist, not the counts. "MTRL" is added up front because costume changes supply
				// only an ID and are filed under it.
				var references = new Dictionary<Quad, Dictionary<uint, int>>();
				references.Add("MTRL", new Dictionary<uint, int>());

				foreach (var actr in movie.OfType<ACTR>())
				{
					if (!references.ContainsKey(actr.TargetQuad))
						references.Add(actr.TargetQuad, new Dictionary<uint, int>());

					if (!references[actr.TargetQuad].ContainsKey(actr.TargetID))
						references[actr.TargetQuad].Add(actr.TargetID, 0);

					references[actr.TargetQuad][actr.TargetID]++;

					foreach (var ggae in actr.References.GetAll<GGAE>())
						foreach (var change in ggae.OfType<AeCostumeChange>())
						{
							if (!references["MTRL"].ContainsKey(change.TargetID))
								references["MTRL"].Add(change.TargetID, 0);

							references["MTRL"][change.TargetID]++;
						}
				}

				foreach (var tdt in movie.OfType<TDT>())
				{
					if (!references.ContainsKey(tdt.TargetQuad))
						references.Add(tdt.TargetQuad, new Dictionary<uint, int>());

					if (!references[tdt.TargetQuad].ContainsKey(tdt.TargetID))
						references[tdt.TargetQuad].Add(tdt.TargetID, 0);

					references[tdt.TargetQuad][tdt.TargetID]++;
				}

				foreach (var backgroundGgst in movie.OfType<GGST>().SelectMany(g => g.OfType<GgstBackground>()))
				{
					if (!references.ContainsKey(backgroundGgst.TargetQuad))
						references.Add(backgroundGgst.TargetQuad, new Dictionary<uint, int>());

					if (!references[backgroundGgst.TargetQuad].ContainsKey(backgroundGgst.TargetID))
						references[backgroundGgst.TargetQuad].Add(backgroundGgst.TargetID, 0);

					references[backgroundGgst.TargetQuad][backgroundGgst.TargetID]++;
				}

				// Walks backwards so RemoveAt(i) never shifts an index not yet visited; expansions
				// with empty ZipData are skipped and kept.
				for (int i = movie.Expansions.Count - 1; i >= 0; i--)
					if (movie.Expansions[i].ZipData.Length > 0)
					{
						var currentExpansion = movie.Expansions[i];

						using (var archive = ZipFile.Read(new MemoryStream(currentExpansion.ZipData)))
						{
							bool anyChunkUsed = false;

							// Only chunks that no other chunk references are tested, and a single
							// match keeps the whole expansion.
							foreach (var entry in archive.Where(e => VALID_EXTENSIONS.Contains(Path.GetExtension(e.FileName).ToUpperInvariant())))
								using (var stream = new DataStream(entry.OpenReader()))
								foreach (var chunk in new CollectionFile(stream).Where(c => c.ReferencedBy.Length == 0))
									if (references.ContainsKey(chunk.Quad) && references[chunk.Quad].ContainsKey(chunk.ID))
										anyChunkUsed = true;

							if (!anyChunkUsed)
							{
								if (output != null)
									output.WriteLine(string.Format("Removing expansion: {0}", movie.Expansions[i].Name));

								movie.Expansions.RemoveAt(i);
							}
						}
					}

				// The cleaned file goes to the executable's directory, not the input's.
				var path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                var num = 1;

                var newFile = Path.Combine(path, Path.GetFileNameWithoutExtension(file) + "_cleaned" + ".vmm");
                // For input "a.vmm" the names tried are a_cleaned.vmm, then a_cleaned2.vmm,
                // a_cleaned3.vmm, because num starts at 1 and is pre-incremented.
                while (File.Exists(newFile))
                    newFile = Path.Combine(path, Path.GetFileNameWithoutExtension(file) + "_cleaned" + ++num + ".vmm");

                movie.SaveAs(newFile);
			}
			else if (output != null)
				output.WriteLine(string.Format("File doesn't exist or doesn't have .VMM extension: {0}", file));
		}
	}
}
