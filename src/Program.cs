/*
 * Runs PatchAll on the one .assets path given and prints each message and a percentage for
 * progress; it exits with 2 on wrong usage, 1 on failure and 0 on success.
 */
using PandemicFriend.Services;

if (args.Length != 1)
{
    Console.WriteLine("Pouziti: PandemicPatcher <cesta k souboru .assets>");
    return 2;
}

var ok = new PandemicPatcher().PatchAll(args[0], Console.WriteLine, p => Console.WriteLine($"{p:0}%"));
return ok ? 0 : 1;
