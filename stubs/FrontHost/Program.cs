// Stand-in till: reads typed commands and dialog answers from standard input. The one argument is the
// plugin's data folder (default: data/ beside the program).
using FrontHost;

new Till(Console.In, Console.Out, args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "data"), Seed.Load()).Run();
