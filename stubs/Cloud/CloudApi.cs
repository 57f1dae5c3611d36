// Stand-in for the cloud's installer REST API (/ngvcloud/inst/...) that VCloudDataService calls, over CloudStore.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cloud
{
    internal static class CloudApi
    {
        public static void Map(RouteGroupBuilder api, CloudStore s)
        {
            api.MapPost("/pushtoken", async (HttpContext c) =>
            {
                var body = await Body(c);
                string auid = CloudStore.Str(body, "auid");
                if (string.IsNullOrEmpty(auid))
                {
                    return Results.BadRequest();
                }
                lock (s)
                {
                    User(c).PushTokens[auid] = body;
                }
                return Results.NoContent();
            });
            api.MapDelete("/pushtoken/{auid}", (HttpContext c, string auid) =>
            {
                lock (s)
                {
                    return Found(User(c).PushTokens.Remove(auid));
                }
            });

            api.MapGet("/devices", (HttpContext c) =>
            {
                lock (s)
                {
                    return Json(s.Devices.Where(d => Visible(User(c), d)));
                }
            });
            api.MapPut("/devices/{duid}", async (HttpContext c, string duid) =>
            {
                var body = await Body(c);
                string puid = CloudStore.Str(body, "plantuid");
                if (CloudStore.Str(body, "duid") != duid)
                {
                    return Results.BadRequest();
                }
                lock (s)
                {
                    if (!string.IsNullOrEmpty(puid) && OwnPlant(s, c, puid) == null)
                    {
                        return Results.NotFound();
                    }
                    s.Devices.Remove(s.Device(duid));
                    s.Devices.Add(body);
                }
                return Results.NoContent();
            });

            // GatewayAssociation: plantuid from the device record, online when the relay reaches the gateway, installer access from the plant.
            api.MapGet("/associations", (HttpContext c) =>
            {
                lock (s)
                {
                    return Json(User(c).Associations.Select(a =>
                    {
                        string puid = CloudStore.Str(s.Device(a.Key), "plantuid");
                        return new JObject
                        {
                            ["duid"] = a.Key, ["plantuid"] = puid, ["password"] = a.Value, ["online"] = s.Relay.ContainsKey(a.Key),
                            ["installerremoteaccess"] = (bool?)s.Plant(puid)?["installerremoteaccess"] ?? true
                        };
                    }));
                }
            });
            api.MapPost("/associations", async (HttpContext c) =>
            {
                var body = await Body(c);
                string duid = CloudStore.Str(body, "duid"), password = CloudStore.Str(body, "password");
                if (string.IsNullOrEmpty(duid) || string.IsNullOrEmpty(password))
                {
                    return Results.BadRequest();
                }
                lock (s)
                {
                    User(c).Associations[duid] = password;
                }
                return Results.NoContent();
            });
            api.MapDelete("/associations/{duid}", (HttpContext c, string duid) =>
            {
                lock (s)
                {
                    return Found(User(c).Associations.Remove(duid));
                }
            });

            api.MapGet("/plants", (HttpContext c) =>
            {
                string type = c.Request.Query["filterByplantType"];
                lock (s)
                {
                    return Json(User(c).Plants.Select(s.Plant).Where(p => p != null && (string.IsNullOrEmpty(type) || type == "ALL" || CloudStore.Str(p, "planttype") == type)).Select(p =>
                    {
                        var plant = (JObject)p.DeepClone();
                        string puid = CloudStore.Str(p, "plantuid");
                        plant["smartgwexists"] = s.Device(puid) != null;
                        plant["registered"] = s.Registration(puid) != null;
                        return plant;
                    }));
                }
            });
            // Creates a plant, or clones one (with its backups and logic files) when clonefrompuid is set.
            api.MapPost("/plants", async (HttpContext c) =>
            {
                var body = await Body(c);
                string puid = CloudStore.Str(body, "plantuid"), source = CloudStore.Str(body, "clonefrompuid");
                bool clone = !string.IsNullOrEmpty(source);
                lock (s)
                {
                    if (clone && OwnPlant(s, c, source) == null)
                    {
                        return Results.NotFound();
                    }
                    if (string.IsNullOrEmpty(puid) || s.Plant(puid) != null || string.IsNullOrEmpty(CloudStore.Str(body, "plantdisplayname")))
                    {
                        return Results.BadRequest();
                    }
                    if (clone)
                    {
                        var copy = (JObject)s.Plant(source).DeepClone();
                        foreach (string key in new[] { "plantuid", "plantdisplayname", "plantsecret", "clonefrompuid" })
                        {
                            copy[key] = body[key];
                        }
                        copy["state"] = "READY";
                        copy["stateinfocode"] = "";
                        body = copy;
                        foreach (var file in s.Files.Where(f => f.Key.Split('/')[1] == source).ToList())
                        {
                            s.Files[file.Key.Replace("/" + source + "/", "/" + puid + "/")] = file.Value;
                        }
                    }
                    s.Plants.Add(body);
                    User(c).Plants.Add(puid);
                }
                return clone ? Json(new JObject { ["batchprocessing"] = true }) : Results.NoContent();
            });
            api.MapPut("/plants/{puid}", async (HttpContext c, string puid) =>
            {
                var body = await Body(c);
                lock (s)
                {
                    var plant = OwnPlant(s, c, puid);
                    if (plant == null)
                    {
                        return Results.NotFound();
                    }
                    if (CloudStore.Str(body, "plantuid") != puid)
                    {
                        return Results.BadRequest();
                    }
                    plant.Merge(body);
                    foreach (var device in s.Devices.Where(d => CloudStore.Str(d, "plantuid") == puid))
                    {
                        device["plantname"] = plant["plantdisplayname"];
                    }
                }
                return Results.NoContent();
            });
            api.MapDelete("/plants/{puid}", (HttpContext c, string puid) =>
            {
                lock (s)
                {
                    var plant = OwnPlant(s, c, puid);
                    if (plant == null)
                    {
                        return Results.NotFound();
                    }
                    s.Plants.Remove(plant);
                    s.Devices.RemoveAll(d => CloudStore.Str(d, "plantuid") == puid);
                    s.Registrations.RemoveAll(r => CloudStore.Str(r, "plantuid") == puid);
                    s.Users.ForEach(u => u.Plants.Remove(puid));
                    foreach (string key in s.Files.Keys.Where(k => k.Split('/')[1] == puid).ToList())
                    {
                        s.Files.Remove(key);
                    }
                }
                return Results.NoContent();
            });
            api.MapPut("/plants/association/{puid}", (HttpContext c, string puid) =>
            {
                lock (s)
                {
                    if (s.Plant(puid) == null)
                    {
                        return Results.NotFound();
                    }
                    if (!User(c).Plants.Contains(puid))
                    {
                        User(c).Plants.Add(puid);
                    }
                }
                return Results.NoContent();
            });
            api.MapDelete("/plants/association/{puid}", (HttpContext c, string puid) =>
            {
                lock (s)
                {
                    return Found(User(c).Plants.Remove(puid));
                }
            });
            api.MapDelete("/plants/{puid}/device/{duid}", (HttpContext c, string puid, string duid) =>
            {
                lock (s)
                {
                    var device = s.Device(duid);
                    if (OwnPlant(s, c, puid) == null || CloudStore.Str(device, "plantuid") != puid)
                    {
                        return Results.NotFound();
                    }
                    s.Devices.Remove(device);
                    User(c).Associations.Remove(duid);
                }
                return Results.NoContent();
            });

            api.MapGet("/plants/registration/products/{puid}", (HttpContext c, string puid) =>
            {
                lock (s)
                {
                    var registration = OwnPlant(s, c, puid) == null ? null : s.Registration(puid);
                    return registration == null ? Results.NotFound() : Json(registration);
                }
            });
            api.MapPost("/plants/registration/products/{puid}", (HttpContext c, string puid) => Register(c, s, puid, false));
            api.MapPut("/plants/registration/products/{puid}", (HttpContext c, string puid) => Register(c, s, puid, true));
            api.MapGet("/nations", (HttpContext c) =>
            {
                string lang = c.Request.Query["langcode"].ToString().ToUpperInvariant();
                lock (s)
                {
                    return Json(s.Nations.Select(n => new JObject { ["code"] = n["code"], ["name"] = n["names"][lang] ?? n["names"]["EN"] }));
                }
            });

            api.MapPut("/bck/{puid}/{dmodel}/{customid}", (HttpContext c, string puid, string dmodel, string customid) =>
                PutFile(c, s, () => OwnPlant(s, c, puid) != null, $"bck/{puid}/{dmodel}/{customid}", c.Request.Headers["FileName"]));
            api.MapMethods("/bck/{puid}/{dmodel}/{customid}", new[] { "GET", "HEAD" }, (HttpContext c, string puid, string dmodel, string customid) =>
                GetFile(c, s, puid, $"bck/{puid}/{dmodel}/{customid}"));
            api.MapGet("/bck/{puid}/{dmodel}", (HttpContext c, string puid, string dmodel) =>
            {
                string prefix = $"bck/{puid}/{dmodel}/";
                lock (s)
                {
                    return OwnPlant(s, c, puid) == null ? Results.NotFound() : Json(s.Files.Keys.Where(k => k.StartsWith(prefix)).Select(k => k.Substring(prefix.Length)));
                }
            });
            api.MapPut("/lme/{puid}/{agid}/{kind}", (HttpContext c, string puid, string agid, string kind) =>
                PutFile(c, s, () => OwnPlant(s, c, puid) != null && (kind == "desc" || kind == "dptx"), $"lme/{puid}/{agid}/{kind}", kind + ".json"));
            api.MapGet("/lme/{puid}/{**rest}", (HttpContext c, string puid, string rest) => GetFile(c, s, puid, $"lme/{puid}/{rest}"));
            api.MapPut("/thirdpartyclient/{duid}", (HttpContext c, string duid) =>
                PutFile(c, s, () => Visible(User(c), s.Device(duid)), "thirdpartyclient/" + duid, "analytics.json"));
        }

        public static IResult Json(object value)
        {
            return Results.Content(JsonConvert.SerializeObject(value), "application/json");
        }

        private static CloudUser User(HttpContext c)
        {
            return (CloudUser)c.Items["user"];
        }

        private static IResult Found(bool found)
        {
            return found ? Results.NoContent() : Results.NotFound();
        }

        private static JObject OwnPlant(CloudStore s, HttpContext c, string puid)
        {
            return User(c).Plants.Contains(puid) ? s.Plant(puid) : null;
        }

        // A device record is the user's when it sits in one of the user's plants or the user holds its association.
        private static bool Visible(CloudUser user, JObject device)
        {
            string duid = CloudStore.Str(device, "duid");
            return duid != null && (user.Plants.Contains(CloudStore.Str(device, "plantuid")) || user.Associations.ContainsKey(duid));
        }

        private static async Task<JObject> Body(HttpContext c)
        {
            try
            {
                return JObject.Parse(await new StreamReader(c.Request.Body).ReadToEndAsync());
            }
            catch (JsonException)
            {
                return null;
            }
        }

        // 422 when a mandatory field is empty, the country is unknown, or the plant has no gateway to register.
        private static async Task<IResult> Register(HttpContext c, CloudStore s, string puid, bool edit)
        {
            var body = await Body(c);
            lock (s)
            {
                var old = s.Registration(puid);
                if (OwnPlant(s, c, puid) == null || (edit && old == null))
                {
                    return Results.NotFound();
                }
                if (!edit && old != null)
                {
                    return Results.Conflict();
                }
                if (CloudStore.Str(body, "plantuid") != puid || new[] { "city", "zipcode", "country" }.Any(k => string.IsNullOrWhiteSpace(CloudStore.Str(body, k)))
                    || !s.Nations.Any(n => CloudStore.Str(n, "code") == CloudStore.Str(body, "country"))
                    || !s.Devices.Any(d => CloudStore.Str(d, "plantuid") == puid && CloudStore.Str(d, "duid") != puid))
                {
                    return Results.UnprocessableEntity();
                }
                s.Registrations.Remove(old);
                s.Registrations.Add(body);
            }
            return Results.NoContent();
        }

        private static async Task<IResult> PutFile(HttpContext c, CloudStore s, Func<bool> allowed, string key, string name)
        {
            var data = new MemoryStream();
            await c.Request.Body.CopyToAsync(data);
            lock (s)
            {
                if (!allowed())
                {
                    return Results.NotFound();
                }
                s.Files[key] = new CloudFile { Name = name, Data = data.ToArray() };
            }
            return Results.NoContent();
        }

        // The file with its FileName header; HEAD gets the same headers without the bytes.
        private static IResult GetFile(HttpContext c, CloudStore s, string puid, string key)
        {
            lock (s)
            {
                if (OwnPlant(s, c, puid) == null || !s.Files.TryGetValue(key, out var file))
                {
                    return Results.NotFound();
                }
                c.Response.Headers["FileName"] = file.Name;
                return Results.Bytes(file.Data, "application/octet-stream");
            }
        }
    }
}
