// Stand-in for the archive web server: serves the API the client calls, on localhost
// (http://localhost:5080 unless --urls says otherwise), from the seed data in seed.json.
using ArchiveServer;

var app = ArchiveServerApp.Create(args);
await app.RunAsync();
