// Stand-in for a gateway's REST API under /api/v1/ (and /vgip/api/v1/): backups, firmware update, plant report, custom texts, logic programs, log.
using System;
using System.Collections.Generic;
using System.Formats.Tar;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Gateway
{
    public partial class GatewayHost
    {
        private const string UpdateIdle = "GW_SERVICES_UPDATE_IDLE";
        private const string UpdatePending = "GW_SERVICES_UPDATE_PENDING";
        private const string UpdateError = "GW_SERVICES_UPDATE_ERROR";
        private string updateState = UpdateIdle;
        private string pendingVersion;
        private int reportPolls;
        private volatile bool restarting;

        public TimeSpan FirmwareActivationTime { get; set; } = TimeSpan.FromSeconds(2);

        // Test hook: the next activated firmware update ends in the error state.
        public bool FailNextFirmwareUpdate { get; set; }

        // The firmware update's state, as the update status endpoint reports it.
        public string UpdateState => updateState;

        private void MapApi()
        {
            foreach (var prefix in new[] { "/api/v1", "/vgip/api/v1" })
            {
                var api = app.MapGroup(prefix).AddEndpointFilter(async (c, next) => Authorized(c.HttpContext.Request) ? await next(c) : Error(401, "GW_UNAUTHORIZED"));
                MapApi(api);
            }
        }

        private void MapApi(RouteGroupBuilder api)
        {
            api.MapGet("agx/services/customtexts/export", () => Locked(() => Json(Config.CustomTexts)));
            api.MapPut("agx/services/customtexts/import", async (HttpContext c) =>
            {
                JObject texts;
                try
                {
                    texts = JObject.Parse(await new StreamReader(c.Request.Body).ReadToEndAsync());
                }
                catch (JsonException)
                {
                    return Error(400, "GW_INVALID_CUSTOM_TEXTS");
                }
                return Locked(() =>
                {
                    Config.CustomTexts = texts;
                    Log("custom texts imported");
                    return Results.Ok();
                });
            });
            // The backup comes in two steps: a redirect whose Location names the file (puid_model_duid_deviceindex_yyyy_MM_dd_HH_mm_ss.tar.gz), then the file.
            api.MapGet("{model}/services/plantdb/export", (string model) =>
                Results.Redirect("download/" + Locked(() => string.Join("_", Config.PlantUid, model, Config.Duid, Config.DeviceIndex, DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss")) + ".tar.gz")));
            api.MapGet("{model}/services/plantdb/download/{name}", (string name) => Results.File(Backup(), "application/gzip", name));
            api.MapPost("{model}/services/plantdb/export", Task<IResult> (HttpContext c) => RestoreAsync(c, false));
            api.MapPost("{model}/services/plantdb/clone", Task<IResult> (HttpContext c) => RestoreAsync(c, true));
            api.MapPost("agx/services/etprodb", async (HttpContext c) =>
            {
                var (name, data) = await ReadFileAsync(c, "file");
                List<string> entries = null;
                try
                {
                    using (var zip = new ZipArchive(new MemoryStream(data)))
                    {
                        entries = zip.Entries.Select(e => e.FullName).ToList();
                    }
                }
                catch (InvalidDataException)
                {
                }
                if (entries == null || entries.Count == 0)
                {
                    return Json(new JArray(new JObject { ["id"] = name, ["status"] = "GW_ETPRO_INVALID_FILE" }), 422);
                }
                Log("Etpro project " + name + " imported");
                return Json(new JArray(entries.Select(e => new JObject { ["id"] = e, ["status"] = "IMPORTED" })));
            });
            api.MapPost("{model}/services/update/offline", UploadFirmwareAsync);
            // An MTS installs the package it took on its own, shortly after.
            api.MapPost("{model}/services/upgrade/offline", async (HttpContext c, string model) =>
            {
                var result = await UploadFirmwareAsync(c, model);
                if (UpdateState == UpdatePending)
                {
                    _ = Task.Delay(FirmwareActivationTime).ContinueWith(t => ActivateFirmwareAsync());
                }
                return result;
            });
            api.MapGet("{model}/services/update", () => Locked(() => Json(new JObject { ["state"] = updateState })));
            api.MapPut("{model}/services/update", async (HttpContext c) =>
            {
                string action = (string)JObject.Parse(await new StreamReader(c.Request.Body).ReadToEndAsync())["update"];
                lock (Config)
                {
                    if (action == "confirm")
                    {
                        updateState = UpdateIdle;
                        return Results.Ok();
                    }
                    if (action != "update" || updateState != UpdatePending)
                    {
                        return Error(400, "GW_UPDATE_NOT_PENDING");
                    }
                    updateState = "GW_SERVICES_UPDATE_ACTIVATING";
                }
                _ = ActivateFirmwareAsync();
                return Results.Ok();
            });
            api.MapGet("agx/services/plantreport", () => Locked(() =>
            {
                if (reportPolls < Config.PlantReportNotReady)
                {
                    reportPolls++;
                    return Error(400, "GW_PLANTREPORT_NOT_READY");
                }
                reportPolls = 0;
                var report = (JObject)Config.Ag.DeepClone();
                var version = Version.TryParse(Config.FirmwareVersion, out var v) ? v : new Version(0, 0);
                report["datetime"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                report["version"] = new JObject { ["major"] = version.Major, ["minor"] = version.Minor, ["revision"] = Math.Max(version.Build, 0) };
                return Json(report);
            }));
            api.MapGet("agx/applications", () => Locked(() => Json(Config.Ag["applications"] ?? new JArray())));
            api.MapGet("agx/services/logicmodule/desc", () => Locked(() => Json(new JObject
            {
                ["duid"] = Config.Duid, ["model"] = Config.Model, ["firmwareversion"] = Config.FirmwareVersion,
                ["applications"] = new JArray(Config.Ag.SelectTokens("applications[*]").Select(a => new JObject { ["id"] = a["id"], ["name"] = a["name"], ["category"] = a["category"] })),
                ["logicalprograms"] = Config.LogicalPrograms
            })));
            api.MapGet("agx/services/logicmodule/dptx", () => Locked(() => Json(new JArray(Config.Ag.SelectTokens("applications[*].groups[*].groupAddresses[*]")
                .Select(g => new JObject { ["address"] = g["address"], ["dptx"] = g["dptx"], ["dptxName"] = g["dptxName"] })))));
            api.MapGet("agx/services/logicalprograms/getlpplist", () => Locked(() => Json(Config.LogicalPrograms)));
            api.MapDelete("agx/services/logicalprograms/getlpp/{source}/{id}", (string source, int id) => Locked(() =>
            {
                var program = FindProgram(source, id);
                if (program == null)
                {
                    return Error(404, "GW_LOGICALPROGRAM_NOT_FOUND");
                }
                program.Remove();
                Log("logical program " + source + "/" + id + " deleted");
                return Results.Ok();
            }));
            // An imported program starts disabled when an enabled one of another source has its id (a conflict to resolve).
            api.MapPost("agx/services/logicalprograms/import", async (HttpContext c) =>
            {
                string source = c.Request.Headers["X-LogicalProgramSource"];
                var (_, data) = await ReadFileAsync(c, "LUMconfiguration");
                if (string.IsNullOrEmpty(source) || !int.TryParse(c.Request.Headers["X-LogicalProgramId"], out int id) || data.Length < 2 || data[0] != 0x1f || data[1] != 0x8b)
                {
                    return Error(400, "GW_INVALID_LOGICALPROGRAM");
                }
                return Locked(() =>
                {
                    FindProgram(source, id)?.Remove();
                    bool taken = Config.LogicalPrograms.Any(p => (int)p["id"] == id && (bool)p["enabled"]);
                    Config.LogicalPrograms.Add(new JObject { ["id"] = id, ["source"] = source, ["enabled"] = !taken });
                    Log("logical program " + source + "/" + id + " imported");
                    return Results.Ok();
                });
            });
            api.MapPut("agx/services/logicalprograms/getlpp/{source}/{id}", async (HttpContext c, string source, int id) =>
            {
                bool active = (string)JObject.Parse(await new StreamReader(c.Request.Body).ReadToEndAsync())["status"] == "ACTIVE";
                return Locked(() =>
                {
                    var program = FindProgram(source, id);
                    if (program == null)
                    {
                        return Error(404, "GW_LOGICALPROGRAM_NOT_FOUND");
                    }
                    foreach (var other in Config.LogicalPrograms.Where(p => (int)p["id"] == id && active))
                    {
                        other["enabled"] = false;
                    }
                    program["enabled"] = active;
                    Log("logical program " + source + "/" + id + (active ? " activated" : " deactivated"));
                    return Results.Ok();
                });
            });
            api.MapGet("system/log", () =>
            {
                lock (log)
                {
                    return Results.File(Encoding.UTF8.GetBytes(string.Join("\n", log) + "\n"), "text/plain", Config.Duid + ".log");
                }
            });
        }

        // The app sends the attach token as the "token" cookie (REST) or the "Token" header (page probe); a Bearer attach token also counts.
        private bool Authorized(HttpRequest request)
        {
            var offered = new[] { request.Cookies["token"], request.Headers["Token"].ToString(), request.Headers.Authorization.ToString().Replace("Bearer ", "") };
            lock (clients)
            {
                return clients.Any(c => c.Token != null && offered.Contains(c.Token));
            }
        }

        private T Locked<T>(Func<T> action)
        {
            lock (Config)
            {
                return action();
            }
        }

        private static IResult Json(JToken body, int status = 200)
        {
            return Results.Content(body.ToString(Formatting.None), "application/json", Encoding.UTF8, status);
        }

        private static IResult Error(int status, string key)
        {
            return Json(new JObject { ["error"] = key, ["debugError"] = key }, status);
        }

        private JToken FindProgram(string source, int id)
        {
            return Config.LogicalPrograms.FirstOrDefault(p => (string)p["source"] == source && (int)p["id"] == id);
        }

        private static async Task<(string Name, byte[] Data)> ReadFileAsync(HttpContext context, string part)
        {
            if (!context.Request.HasFormContentType)
            {
                return (null, Array.Empty<byte>());
            }
            var form = await context.Request.ReadFormAsync();
            var file = form.Files[part] ?? form.Files.FirstOrDefault();
            if (file == null)
            {
                return (null, Array.Empty<byte>());
            }
            var data = new MemoryStream();
            await file.CopyToAsync(data);
            return (file.FileName, data.ToArray());
        }

        // A file of a zip, tar or tar.gz archive, or null.
        private static string ReadEntry(byte[] archive, string name)
        {
            try
            {
                if (archive.Length > 1 && archive[0] == 'P' && archive[1] == 'K')
                {
                    using (var zip = new ZipArchive(new MemoryStream(archive)))
                    {
                        var entry = zip.Entries.FirstOrDefault(e => e.Name == name);
                        return entry == null ? null : new StreamReader(entry.Open()).ReadToEnd();
                    }
                }
                Stream stream = new MemoryStream(archive);
                if (archive.Length > 1 && archive[0] == 0x1f && archive[1] == 0x8b)
                {
                    stream = new GZipStream(stream, CompressionMode.Decompress);
                }
                using (var tar = new TarReader(stream))
                {
                    for (var entry = tar.GetNextEntry(); entry != null; entry = tar.GetNextEntry())
                    {
                        if (Path.GetFileName(entry.Name) == name && entry.DataStream != null)
                        {
                            return new StreamReader(entry.DataStream).ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception e) when (e is InvalidDataException || e is FormatException || e is EndOfStreamException)
            {
            }
            return null;
        }

        // The backup (also a test hook): a tar.gz holding config.json (the plant state and the model).
        public byte[] Backup()
        {
            var state = Locked(() => Snapshot());
            state["model"] = Config.Model;
            var output = new MemoryStream();
            using (var tar = new TarWriter(new GZipStream(output, CompressionLevel.Optimal, true)))
            {
                tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, "config.json") { DataStream = new MemoryStream(Encoding.UTF8.GetBytes(state.ToString())) });
            }
            return output.ToArray();
        }

        // Import brings the whole state back; clone keeps this gateway's plant and name.
        private async Task<IResult> RestoreAsync(HttpContext context, bool keepPlant)
        {
            var (_, data) = await ReadFileAsync(context, "Backup");
            JObject state = null;
            try
            {
                state = JObject.Parse(ReadEntry(data, "config.json") ?? "");
            }
            catch (JsonException)
            {
            }
            if (state == null || !string.Equals((string)state["model"], Config.Model, StringComparison.OrdinalIgnoreCase))
            {
                return Error(400, "GW_INVALID_BACKUP");
            }
            Locked(() =>
            {
                Restore(state, keepPlant);
                Log(keepPlant ? "plant cloned from backup" : "backup restored");
                return true;
            });
            await PushConfDocAsync();
            return Results.Ok();
        }

        // Takes the package (an archive with metadata.json for this model) and waits for the "update" action.
        private async Task<IResult> UploadFirmwareAsync(HttpContext context, string model)
        {
            var (_, data) = await ReadFileAsync(context, "file");
            string version = null;
            try
            {
                var metadata = JObject.Parse(ReadEntry(data, "metadata.json") ?? "");
                string target = (string)metadata["model"];
                if (string.Equals(target, Config.Model, StringComparison.OrdinalIgnoreCase) || string.Equals(target, model, StringComparison.OrdinalIgnoreCase))
                {
                    version = (string)metadata["version"];
                }
            }
            catch (JsonException)
            {
            }
            return Locked(() =>
            {
                Log("firmware package " + (version ?? "refused") + " at " + context.Request.Path);
                if (string.IsNullOrEmpty(version))
                {
                    updateState = UpdateError;
                    return Error(400, "GW_UPDATE_INVALID_PACKAGE");
                }
                updateState = UpdatePending;
                pendingVersion = version;
                return Results.Ok();
            });
        }

        // As a gateway installing an update: it ends its clients' sessions (expire, reason 5: reset requested) and restarts, so its connections drop
        // and it takes none until it is back, with the new version.
        private async Task ActivateFirmwareAsync()
        {
            restarting = true;
            List<Client> open;
            lock (clients)
            {
                open = clients.ToList();
            }
            foreach (var client in open.Where(c => c.Token != null))
            {
                try
                {
                    await client.SendAsync(new JObject
                    {
                        ["function"] = "expire", ["type"] = "request", ["source"] = Config.Duid, ["msgid"] = (++client.LastMessageId).ToString(),
                        ["args"] = new JArray(new JObject { ["reason"] = 5, ["value"] = 0 }), ["params"] = new JArray(new JObject { ["requiredresp"] = false })
                    });
                }
                catch (Exception)
                {
                    // A client that went away needs no notice.
                }
            }
            await Task.Delay(500);
            open.ForEach(c => c.Abort());
            await Task.Delay(FirmwareActivationTime);
            Locked(() =>
            {
                updateState = FailNextFirmwareUpdate ? UpdateError : "GW_SERVICES_UPDATE_DONE";
                if (!FailNextFirmwareUpdate)
                {
                    Config.FirmwareVersion = Config.SoftwareVersion = pendingVersion;
                }
                FailNextFirmwareUpdate = false;
                restarting = false;
                Log("firmware update " + updateState);
                return true;
            });
        }

        private async Task PushConfDocAsync()
        {
            var sf = Locked(() => Config.SystemFunctions.FirstOrDefault(s => s.Elements.Any(e => e.SFEType == ConfDocElement)));
            if (sf != null)
            {
                await PushChangeStatusAsync(sf.IdSf);
            }
        }
    }
}
