// One command per part: dotnet run --project examples -- COMMAND [ARGS]
var rest = args.Skip(1).ToArray();
return args.FirstOrDefault() switch
{
    "yarn" => await YarnExample.Run(rest),
    _ => Usage()
};

static int Usage()
{
    Console.Error.WriteLine("usage: dotnet run --project examples -- yarn|pods|redis|images|syft [ARGS]");
    return 2;
}
