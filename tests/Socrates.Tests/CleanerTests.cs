/*
 * Runs the VmmCleaner worker on a movie with five added expansions and checks that it drops only
 * the expansion whose top-level chunks nothing uses. The kept expansions must stay byte-identical,
 * and the output must be written beside the executable. One test calls Worker.Process in-process
 * twice. The other runs the copied executable under mono with a missing file, a truncated movie
 * and a good movie, and checks that it reports each file and continues past the bad ones.
 */
using Socrates.IO;
using Socrates.Virtualization;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using VmmCleaner;
using Xunit;

namespace Socrates.Tests
{
    public class CleanerTests
    {
        /// <summary>
        /// The test movie with five expansions: four each holding one asset it uses, one holding
        /// only assets nothing uses (and a .txt entry).
        /// </summary>
        static v3dmmMovie MovieWithExpansions()
        {
            var movie = TestFiles.Movie();
            // Only top-level chunks count: BKGD 9 is used, but in "unused" it is TMPL 99's child.
            var unusedTemplate = TestFiles.Raw("TMPL", 99, 1);
            unusedTemplate.References.Add(new Reference("BKGD", 9, 0));
            var child = TestFiles.Raw("BKGD", 9, 2);
            // Unlike the other chunks, the BKGD child is given Mode 0.
            child.Mode = 0;
            movie.Expansions.Add(TestFiles.Expansion("actors", TestFiles.Zip(("ACTORS.3CN", TestFiles.Save(TestFiles.Content(TestFiles.Raw("TMPL", 7, 1)))))));
            movie.Expansions.Add(TestFiles.Expansion("scenes", TestFiles.Zip(("SCENES.3TH", TestFiles.Save(TestFiles.Content(TestFiles.Raw("BKGD", 9, 3)))))));
            // The unused expansion also holds a non-chunk README.txt entry alongside its chunk
            // file.
            movie.Expansions.Add(TestFiles.Expansion("unused", TestFiles.Zip(
                ("README.txt", new byte[] { 0x41 }),
                                ("OTHER.3CN", TestFiles.Save(TestFiles.Content(unusedTemplate, child, new MTRL { ID = 7, Mode = 2 }, new TDF { ID = 9, Mode = 2 }))))));
            movie.Expansions.Add(TestFiles.Expansion("costumes", TestFiles.Zip(("COSTUMES.CHK", TestFiles.Save(TestFiles.Content(new MTRL { ID = 8, Mode = 2 }))))));
            movie.Expansions.Add(TestFiles.Expansion("fonts", TestFiles.Zip(("FONTS.3cn", TestFiles.Save(TestFiles.Content(new TDF { ID = 11, Mode = 2 }))))));
            return movie;
        }

        [Fact]
        public void RemovesTheUnusedExpansionAndWritesNextToTheExecutable()
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            var name = "m" + Guid.NewGuid().ToString("N");
            var input = Path.Combine(dir, name + ".vmm");
            // Cleaned output goes into the executable's directory, not the input's, so the finally
            // block deletes both expected output names from there.
            var exeDir = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            var first = Path.Combine(exeDir, name + "_cleaned.vmm");
            var second = Path.Combine(exeDir, name + "_cleaned2.vmm");
            try
            {
                MovieWithExpansions().SaveAs(input);
                var output = new StringWriter();
                Worker.Process(input, output);
                // The second run over the same input is expected to write a second file,
                // _cleaned2, and the last assertion compares the two files.
                Worker.Process(input, output);

                Assert.Equal(new[] { "Processing: " + input, "Removing expansion: unused" },
                    output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Distinct());
                var cleaned = new v3dmmMovie(first);
                Assert.Equal(new[] { "3dmm", "actors", "scenes", "costumes", "fonts" }, cleaned.Expansions.Select(e => e.Name));
                // A kept expansion's zip bytes must match the input exactly.
                Assert.Equal(new v3dmmMovie(input).Expansions[1].ZipData, cleaned.Expansions[1].ZipData);
                Assert.Equal(8, cleaned.Count);
                // After cleaning, the costume-change event in GGAE 40 still targets MTRL 8, the
                // chunk in the kept costumes expansion.
                Assert.Equal(8u, cleaned.Find<GGAE>(40).OfType<AeCostumeChange>().Single().TargetID);
                Assert.Equal(File.ReadAllBytes(first), File.ReadAllBytes(second));
            }
            finally
            {
                Directory.Delete(dir, true);
                File.Delete(first);
                File.Delete(second);
            }
        }

        [Fact]
        public void ExecutableRunsAloneAndGoesOnPastBadArguments()
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            try
            {
                var exe = Path.Combine(dir, "VmmCleaner.exe");
                File.Copy(typeof(Program).Assembly.Location, exe);
                MovieWithExpansions().SaveAs(Path.Combine(dir, "movie.vmm"));
                // A block of expansions with no movie after it.
                File.WriteAllBytes(Path.Combine(dir, "broken.vmm"), TestFiles.Save(new v3dmmMovie(), ".vmm").Take(20).ToArray());

                // The arguments are relative paths, resolved against WorkingDirectory. notes.txt
                // does not exist and lacks the .vmm extension.
                var start = new ProcessStartInfo("mono", "VmmCleaner.exe notes.txt broken.vmm movie.vmm")
                {
                    WorkingDirectory = dir,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };
                using (var process = Process.Start(start))
                {
                    // Standard output is read to the end before waiting, so the child process
                    // cannot block on a full output pipe. The wait is capped at two minutes.
                    var printed = process.StandardOutput.ReadToEnd();
                    Assert.True(process.WaitForExit(120000));
                    Assert.Equal(new[]
                    {
                        "File doesn't exist or doesn't have .VMM extension: notes.txt",
                        "Failed to process file: broken.vmm",
                        "Processing: movie.vmm",
                        "Removing expansion: unused",
                    }, printed.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries));
                }
                // Here the executable's directory is the temporary directory, so the cleaned movie
                // appears next to the input.
                Assert.Equal(5, new v3dmmMovie(Path.Combine(dir, "movie_cleaned.vmm")).Expansions.Count);
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
