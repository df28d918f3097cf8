/*
 * Stand-in for the game's park scene "Altwalder_Kirmes 2", built in code with only what the mods
 * look for: camera, terrain, ground meshes, a flower bed, lamp post, water, wall, a deeply nested
 * platform, the Breakdance and Flipper rides, lamps, a smoke effect and the game's weather
 * controller with its weather menu buttons.
 */
using Il2Cpp;
using UnityEngine;
using UnityEngine.UI;

namespace Game;

/// <summary>
/// Build makes the park from boxes, lamps, a terrain, two rides, smoke and the weather menu. It
/// keeps the Breakdance plate, its six crosses and the Flipper plate in static fields, which
/// Program turns each frame; Build empties the cross list first, so a second load of the scene
/// holds only the new crosses.
/// </summary>
internal static class Park
{
    internal const string SceneName = "Altwalder_Kirmes 2";
    internal static Transform BreakdancePlate, FlipperPlate;
    internal static readonly List<Transform> BreakdanceCrosses = new();

    internal static void AddCamera()
    {
        var camera = new GameObject("Main Camera") { tag = "MainCamera" };
        camera.AddComponent<Camera>();
        camera.transform.position = new Vector3(0f, 1.7f, -12f);
    }

    internal static void Build()
    {
        BreakdanceCrosses.Clear();
        AddCamera();
        AddTerrain();
        Solid("Kirmesplatz", null, new Vector3(0f, 0f, 0f), new Vector3(40f, 0.2f, 40f), "pflaster_grau");
        Solid("Hauptweg", null, new Vector3(0f, 0.02f, -30f), new Vector3(6f, 0.2f, 20f), "kies_weg");
        var streets = new GameObject("StreetMap").transform;
        var streetGroup = new GameObject("Streets").transform; streetGroup.SetParent(streets, false);
        Solid("Strasse_01", streetGroup, new Vector3(30f, 0.01f, -30f), new Vector3(8f, 0.2f, 30f), "asphalt_nass");
        Solid("Blumenbeet_01", null, new Vector3(-12f, 0.1f, -8f), new Vector3(3f, 0.5f, 2f), "mulch_erde");
        var lamp = Solid("Lamp_Post", null, new Vector3(6f, 0f, -6f), new Vector3(1.5f, 5f, 1.5f), "metall_schwarz");
        Lamp("Lampe_Licht", lamp.transform, new Vector3(6f, 5.2f, -6f), LightType.Spot, 25f);
        Solid("WaterPlane", null, new Vector3(-30f, -0.3f, 0f), new Vector3(20f, 0.1f, 20f), "wasser");
        Solid("Mauer_Gross", null, new Vector3(0f, 0f, 25f), new Vector3(30f, 8f, 2f), "ziegel_rot");
        // An imported stand's platform ten levels deep, which no ground rule takes on its own.
        Transform stand = null;
        foreach (var level in new[] { "Festzelt_Import", "Zelt", "Modell", "Innen", "Gruppe_A", "Mitte", "Aufbau", "Geruest", "Unterbau" }) stand = Node(level, stand, Vector3.zero);
        Solid("Podest", stand, new Vector3(-14f, 0f, -30f), new Vector3(5f, 2f, 5f), "holz_natur");
        Lamp("Strahler_Buehne", null, new Vector3(-4f, 6f, -4f), LightType.Spot, 40f);
        Lamp("Gluehbirne_Stand", null, new Vector3(3f, 3f, -14f), LightType.Point, 8f);
        AddBreakdance();
        AddFlipper();
        AddSmoke();
        AddWeather();
    }

    /// <summary>A box mesh with renderer and box collider, its base at position.</summary>
    private static GameObject Solid(string name, Transform parent, Vector3 position, Vector3 size, string material)
    {
        var go = Part(name, parent, position, size, material);
        go.AddComponent<BoxCollider>().size = size;
        // Part puts the mesh's base at the object's position and its top at size.y, so the
        // collider is centred at half the height; the 8 m Mauer_Gross gets its centre at 4 and
        // spans 0 to 8 above its position.
        go.GetComponent<BoxCollider>().center = new Vector3(0f, size.y / 2f, 0f);
        return go;
    }

    private static GameObject Part(string name, Transform parent, Vector3 position, Vector3 size, string material)
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.position = position;
        float x = size.x / 2f, z = size.z / 2f, y = size.y;
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh
        {
            name = name,
            vertices = new[] { new Vector3(-x, 0, -z), new Vector3(x, 0, -z), new Vector3(x, 0, z), new Vector3(-x, 0, z),
                               new Vector3(-x, y, -z), new Vector3(x, y, -z), new Vector3(x, y, z), new Vector3(-x, y, z) },
            triangles = new[] { 4, 6, 5, 4, 7, 6, 0, 1, 2, 0, 2, 3, 0, 4, 5, 0, 5, 1, 1, 5, 6, 1, 6, 2, 2, 6, 7, 2, 7, 3, 3, 7, 4, 3, 4, 0 }
        };
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("HDRP/Lit")) { name = material };
        return go;
    }

    private static Transform Node(string name, Transform parent, Vector3 localPosition)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = localPosition;
        return t;
    }

    private static void Lamp(string name, Transform parent, Vector3 position, LightType type, float intensity)
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        go.transform.position = position;
        go.transform.rotation = Quaternion.LookRotation(Vector3.down, Vector3.forward);
        var light = go.AddComponent<Light>();
        light.type = type; light.intensity = intensity; light.range = 12f; light.spotAngle = 60f;
        light.color = new Color(1f, 0.85f, 0.6f);
    }

    /// <summary>A 400 x 400 m terrain around the park with a few hills and six layers.</summary>
    private static void AddTerrain()
    {
        var data = new TerrainData { name = "Kirmes_TerrainData", size = new Vector3(400f, 30f, 400f) };
        var heights = new float[33, 33];
        for (int z = 0; z < 33; z++)
            for (int x = 0; x < 33; x++)
            {
                float dx = x - 16f, dz = z - 16f, d = MathF.Sqrt(dx * dx + dz * dz);
                // Cells within 4 of the centre cell 16 stay flat, and the height reaches full
                // weight at 16 cells out, scaled by a sine-cosine factor between 0 and 1. A cell
                // 10 away gets (10-4)/12 = 0.5 of that factor, as a fraction of the 30 m height.
                heights[z, x] = d < 4f ? 0f : Math.Clamp((d - 4f) / 12f, 0f, 1f) * (0.5f + 0.5f * MathF.Sin(x * 0.7f) * MathF.Cos(z * 0.5f));
            }
        data.SetHeights(0, 0, heights);
        data.terrainLayers = Enumerable.Range(0, 6).Select(i => new TerrainLayer { name = "Layer_" + i }).ToArray();
        var go = new GameObject("Terrain_Kirmes");
        go.transform.position = new Vector3(-200f, -0.5f, -200f);
        go.AddComponent<Terrain>().terrainData = data;
    }

    private static void AddBreakdance()
    {
        var root = new GameObject("---Ride---").transform;
        var ride = Node("Breakdance", Node("Ride", Node("Breakdance", root, new Vector3(-40f, 0f, 40f)), Vector3.zero), Vector3.zero);
        var platform = Node("Platform", Node("Empty.001", ride, Vector3.zero), Vector3.zero);
        Part("Laufsteg_Rand", platform, new Vector3(-40f, 0.3f, 52f), new Vector3(10f, 0.3f, 3f), "laufsteg_blech");
        var platte = Part("Platte", platform, new Vector3(-40f, 0f, 40f), new Vector3(16f, 1.6f, 16f), "unterbau").transform;
        BreakdancePlate = Part("Platte.001", platte, new Vector3(-40f, 1.6f, 40f), new Vector3(14f, 0.3f, 14f), "platte_holz").transform;
        for (int i = 0; i < 6; i++)
        {
            var angle = Quaternion.AngleAxis(60f * i, Vector3.up);
            var arm = Part("Kreuz." + i.ToString("000") + "_LOD0", BreakdancePlate, Vector3.zero, new Vector3(1f, 0.4f, 5f), "kreuz_stahl").transform;
            arm.localPosition = angle * new Vector3(0f, 0.3f, 4f);
            arm.localRotation = angle;
            Part("Kreuz." + i.ToString("000") + "_LOD1", arm, Vector3.zero, new Vector3(1f, 0.4f, 5f), "kreuz_stahl").transform.localPosition = Vector3.zero;
            BreakdanceCrosses.Add(arm);
            for (int g = 0; g < 4; g++)
            {
                var gondola = Node("Gondel." + g.ToString("000"), arm, Quaternion.AngleAxis(90f * g, Vector3.up) * new Vector3(0f, 0f, 1.5f));
                Part("Sitz", gondola, Vector3.zero, new Vector3(1.2f, 0.8f, 1.2f), "sitz_rot").transform.localPosition = Vector3.zero;
            }
        }
    }

    private static void AddFlipper()
    {
        // This finds the root that AddBreakdance created, so Build must call AddBreakdance before
        // AddFlipper.
        var root = GameObject.Find("---Ride---").transform;
        var hub = Node("HubArm", Node("Flipper", Node("Ride", Node("Flipper", root, new Vector3(40f, 0f, 40f)), Vector3.zero), Vector3.zero), Vector3.zero);
        FlipperPlate = Part("Platte_LOD0", hub, new Vector3(40f, 1f, 40f), new Vector3(12f, 0.3f, 12f), "flipper_platte").transform;
        Part("Platte_LOD1", FlipperPlate, Vector3.zero, new Vector3(12f, 0.3f, 12f), "flipper_platte").transform.localPosition = Vector3.zero;
        Part("Plattenarme", FlipperPlate, Vector3.zero, new Vector3(10f, 0.5f, 1f), "flipper_arme").transform.localPosition = Vector3.zero;
        Part("KappeMitte", FlipperPlate, Vector3.zero, new Vector3(2f, 1f, 2f), "flipper_kappe").transform.localPosition = new Vector3(0f, 0.3f, 0f);
        var gondolas = Node("Gondeln", FlipperPlate, Vector3.zero);
        for (int i = 0; i < 12; i++)
        {
            var gondola = Node("gondel." + i.ToString("000"), gondolas, Quaternion.AngleAxis(30f * i, Vector3.up) * new Vector3(0f, 0.3f, 5f));
            Part("gondelSitze", gondola, Vector3.zero, new Vector3(1f, 0.6f, 1f), "gondel_sitz").transform.localPosition = Vector3.zero;
            Part("KappeGondel", gondola, Vector3.zero, new Vector3(1f, 0.2f, 1f), "gondel_kappe").transform.localPosition = new Vector3(0f, 1f, 0f);
        }
    }

    private static void AddSmoke()
    {
        var smoke = new GameObject("SmokeFX");
        smoke.transform.position = new Vector3(-38f, 0.5f, 30f);
        var ps = smoke.AddComponent<ParticleSystem>();
        ps.main.startLifetime = 4f;
        ps.emission.rateOverTime = 5f;
        var material = new Material(Shader.Find("Particles/Soft")) { name = "Rauch_Nebelmaschine" };
        material.SetColor("_BaseColor", new Color(0.8f, 0.8f, 0.8f, 0.4f));
        smoke.GetComponent<ParticleSystemRenderer>().sharedMaterial = material;
    }

    /// <summary>The game's weather controller and its menu: button N switches to profile N.</summary>
    private static void AddWeather()
    {
        var controller = new GameObject("Weather_Controller").AddComponent<Weather_Controller>();
        var menu = new GameObject("Canvas_WetterMenue").transform;
        foreach (var name in new[] { "Sonnig", "Bewoelkt", "Nebel", "Regen", "Gewitter" })
        {
            // The id is taken before the profile is added, so button N, counted from 0, sets
            // weather id N; Program's weather command counts from 1.
            int id = controller.Weathers.Count;
            controller.Weathers.Add(new Weather_Profile { Weather_Name = name });
            var button = Node("Wetter_" + name, menu, Vector3.zero).gameObject.AddComponent<Button>();
            button.onClick.AddListener(() => { controller.c_Weather_ID = id; Console.WriteLine("[Spiel] Wetter: " + name); });
            controller.WeatherButtons.Add(button);
        }
    }

    internal static Weather_Controller Weather => UnityEngine.Object.FindObjectsOfType<Weather_Controller>(false).FirstOrDefault();
}
