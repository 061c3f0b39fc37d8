/*
 * Entry point: builds the back-end host and runs it until shutdown.
 */
using Microsoft.Extensions.Hosting;
using Weltetor.Wildcat.Backend;

await BackendHost.CreateHostBuilder(args).Build().RunAsync();
