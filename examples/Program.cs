// One command per part: dotnet run --project examples -- COMMAND [ARGS]
var rest = args.Skip(1).ToArray();
return args.FirstOrDefault() switch
{
    "pods" => await PodsExample.Run(rest),
    "syft" => await SyftExample.Run(rest),
    "redis" => await RedisExample.Run(rest),
    "images" => await ImagesExample.Run(rest),
    "yarn" => await YarnExample.Run(rest),
    _ => Usage()
};

static int Usage()
{
    Console.Error.WriteLine("usage: dotnet run --project examples -- yarn|pods|redis|images|syft [ARGS]");
    return 2;
}
