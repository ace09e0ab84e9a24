/*
 * Integration tests for the Syft-based image resolver, run against a live registry whose host
 * comes from the TEST_REGISTRY environment variable. Each test builds a fresh resolver with
 * console logging and real file-system and command-line services, and scans into its own temporary
 * directory. The tests check that scanning two images gives one stage each, linked through a layer
 * chain with packages on the top layer. They also check that a delayed docker pull still
 * completes, and that a missing image raises ImageResolutionException.
 */
using BusinessLogic.Exceptions;
using BusinessLogic.FileSystem;
using BusinessLogic.ImageExtractor;
using BusinessLogic.Syft;
using Peldera.CommandLineExecution.Services;
using Peldera.Logging;
using Xunit;

namespace Backend.Tests;

public class SyftTests
{
    /// <summary>
    /// Every test needs TEST_REGISTRY to be set, because each image reference is built by prefixing
    /// this host.
    /// </summary>
    private static readonly string Registry = Environment.GetEnvironmentVariable("TEST_REGISTRY")!;

    /// <summary>
    /// Each call makes new service instances, so no test shares resolver state with another.
    /// </summary>
    private static SyftImageResolver CreateResolver()
    {
        var logger = new ConsoleLogger();
        return new SyftImageResolver(new FileSystem(), new ImageExtractor(logger), logger,
            new SyftCommandExecuter(logger, new CommandLineService()));
    }

    [Fact]
    public async Task BuiltImagesGiveChainedLayersWithPackagesOnTopAndTheirStages()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var output = Path.Combine(dir, "result.json");

        // The arguments are the image references, a working directory, two identifier strings and
        // the path the result JSON is written to.
        var result = await CreateResolver().GetPackagesFromBuiltImages(
            new[] { $"{Registry}/backend/testimage:1.0", $"{Registry}/backend/otherimage:2.0" }, dir, "scan", "tenant", output);

        var debian = result.ImagePaths[0].Stages.Single();
        Assert.Equal(("backend/testimage", "1.0", Registry), (debian.ImageName, debian.ImageTag, debian.ContainerRegistryHost));
        Assert.StartsWith("Debian", debian.Distribution);
        Assert.StartsWith("sha256:", debian.ImageId);
        // The stage's LayerId keys into the Layers map. The top layer carries the packages, and
        // its parent is a package-less layer whose empty ParentLayerId marks the bottom of the
        // chain.
        var top = result.Layers[debian.LayerId!];
        Assert.Null(result.Layers[top.ParentLayerId].Packages);
        Assert.Equal(string.Empty, result.Layers[top.ParentLayerId].ParentLayerId);
        Assert.Contains(top.Packages!, p => p is { Name: "libfoo1", Source: "foo", SourceVersion: "1.2-3" });
        var alpine = result.ImagePaths[1].Stages.Single();
        Assert.StartsWith("Alpine", alpine.Distribution);
        Assert.NotEqual(debian.ImageId, alpine.ImageId);
        Assert.Contains(result.Layers[alpine.LayerId!].Packages!, p => p.Type == "apk");
        // The written result file must contain the stage's layer id, which shows the result was
        // also written to the output path.
        Assert.Contains(debian.LayerId!, File.ReadAllText(output));
    }

    [Fact]
    public async Task PullTakingLongerThanTenSecondsStillScans()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var slowDocker = Path.Combine(dir, "docker");
        // This wrapper sleeps 11 seconds, which is past the ten-second mark in the test name, and
        // then runs the real docker. ${PATH#*:} strips the first PATH entry, which is this temp
        // directory, so exec finds the real binary instead of calling itself again.
        File.WriteAllText(slowDocker, "#!/bin/sh\nsleep 11\nPATH=\"${PATH#*:}\" exec docker \"$@\"\n");
        File.SetUnixFileMode(slowDocker, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // The temp directory is put first in the process-wide PATH so the wrapper shadows docker.
        // The finally block restores the old value even when the scan throws.
        Environment.SetEnvironmentVariable("PATH", $"{dir}:{path}");
        try
        {
            var result = await CreateResolver().GetPackagesFromBuiltImages(
                new[] { $"{Registry}/backend/otherimage:2.0" }, dir, "scan", "tenant", Path.Combine(dir, "result.json"));

            Assert.StartsWith("Alpine", result.ImagePaths.Single().Stages.Single().Distribution);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public async Task ImageMissingFromRegistryFailsNamingThePull()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;

        var error = await Assert.ThrowsAsync<ImageResolutionException>(() => CreateResolver().GetPackagesFromBuiltImages(
            new[] { $"{Registry}/backend/missing:9.9" }, dir, "scan", "tenant", Path.Combine(dir, "result.json")));

        // The exception message must quote the failed pull command and the registry's "manifest
        // unknown" text.
        Assert.Contains($"docker pull {Registry}/backend/missing:9.9", error.Message);
        Assert.Contains("manifest unknown", error.Message);
    }
}
