// H6: imports the pending copies of types declared in ESPFetcher.2.cs and Core/Core/Shared/SharedInterfaces.cs.
// Those files don't compile yet; while they are out of the build the callers find the copies through this import.
// Once they are in, their global declarations win over the import and the copies can be deleted.
global using PendingH6;
