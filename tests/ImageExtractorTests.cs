using BusinessLogic.ImageExtractor;
using Domain.Registry;
using Peldera.Logging;
using Xunit;

namespace Backend.Tests;

public class ImageExtractorTests
{
    [Fact]
    public void StagesComeFromFromLinesWithArgumentsFromFileAndSettings()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(dir, "app"));
        File.WriteAllText(Path.Combine(dir, "app", "Dockerfile"), """
            # syntax=docker/dockerfile:1
            ARG REGISTRY=docker.io
            ARG TAG=1.0 \
                BASE=node
            FROM --platform=$BUILDPLATFORM ${REGISTRY}/backend/testimage:${TAG} AS build
            FROM build AS test
            ARG RUNTIME=alpine
            from ${BASE}:$RUNTIME
            FROM scratch
            FROM test
            """);
        File.WriteAllText(Path.Combine(dir, ".env"), "TAG=0.9\nBASE=python\n");
        File.WriteAllText(Path.Combine(dir, ".env_dormevia-container-build-args"), "# build args\nREGISTRY=127.0.0.1:5055\nTAG=\"2.0\"\n");
        File.WriteAllText(Path.Combine(dir, "other.txt"), "RUNTIME=slim\n");

        var image = new ImageExtractor(new ConsoleLogger()).ExtractImages(dir, new[] { "app/Dockerfile" },
            new[] { ".env_dormevia-container-build-args", ".env", "other.txt" }).Single();

        Assert.Equal("app/Dockerfile", image.FilePath);
        Assert.Equal(new[] { "build|127.0.0.1:5055/backend/testimage:2.0", "2|registry-1.docker.io/library/python:alpine" },
            image.Stages.Select(s => s.GetKey()));
    }

    [Theory]
    [InlineData("ubuntu", ContainerRegistry.DockerHub, "registry-1.docker.io", "library/ubuntu", "latest")]
    [InlineData("docker.io/bitnami/redis:7.2", ContainerRegistry.DockerHub, "registry-1.docker.io", "bitnami/redis", "7.2")]
    [InlineData("eu.gcr.io/project/app:v1", ContainerRegistry.Google, "eu.gcr.io", "project/app", "v1")]
    [InlineData("127.0.0.1:5055/backend/testimage:1.0", ContainerRegistry.Other, "127.0.0.1:5055", "backend/testimage", "1.0")]
    [InlineData("localhost/app:1@sha256:ab12", ContainerRegistry.Other, "localhost", "app", "sha256:ab12")]
    public void ReferenceIsSplitIntoRegistryNameAndTag(string reference, ContainerRegistry registry, string host, string name, string tag)
    {
        var stage = new ImageExtractor(new ConsoleLogger()).GetResolvedDockerFromBuiltImage("FROM " + reference).Stages.Single();

        Assert.Equal((registry, host, name, tag), (stage.ContainerRegistry, stage.ContainerRegistryHost, stage.ImageName, stage.ImageTag));
    }
}
