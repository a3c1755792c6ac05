/*
 * Tests how JobDetermination.FileContainsJob decides in the Fast, Strict and Static modes, using
 * small zip archives that each test builds in its own temp folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using PribeTix.Model;
using Xunit;

namespace PribeTix.Tests
{
    public class JobDeterminationTests : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("jobdet").FullName;

        public void Dispose() => Directory.Delete(_dir, true);

        private string Zip(string name, params (string Entry, string Text)[] entries)
        {
            var path = Path.Combine(_dir, name);
            using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
            foreach (var (entry, text) in entries)
            {
                // Each writer is disposed at the end of its loop pass. In Create mode a ZipArchive
                // allows only one open entry at a time, so the next CreateEntry needs the previous
                // one closed.
                using var writer = new StreamWriter(zip.CreateEntry(entry).Open());
                writer.Write(text);
            }
            return path;
        }

        [Fact]
        public void Fast_finds_the_job_marker_only_where_it_is()
        {
            // Here the marker lies in a subfolder, and Fast is still expected to find it. The
            // plain archive has index.xml but no document.xml.
            var job = Zip("job.zip", ("sub/document.xml", "<job/>"), ("a.pdf", "x"));
            var plain = Zip("plain.zip", ("a.pdf", "x"), ("index.xml", "<i/>"));

            Assert.True(JobDetermination.FileContainsJob(job, "Fast"));
            Assert.False(JobDetermination.FileContainsJob(plain, "Fast"));
        }

        [Fact]
        public void Strict_wants_a_non_empty_marker_and_Static_never_detects()
        {
            var emptyMarker = Zip("empty.zip", ("document.xml", ""));
            var job = Zip("job.zip", ("index.xml", "<i/>"), ("_inhalt.html", "<h/>"), ("job.xml", "<job/>"));

            Assert.False(JobDetermination.FileContainsJob(emptyMarker, "Strict"));
            // A lower-case "strict" is expected to work too, and Static must return false even for
            // this archive.
            Assert.True(JobDetermination.FileContainsJob(job, "strict"));
            Assert.False(JobDetermination.FileContainsJob(job, "Static"));
        }
    }
}
