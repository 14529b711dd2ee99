// Stand-in for the game's island level "WilIsland": box terrain, sea, vegetation, rope prefabs, the local character and camera.
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Level
{
    // From the sea northwards (x -145..105): beach 2.5 m, meadow 20 m, cliff foot 69 m, cliff top 100 m, ridge 180 m,
    // summit 300 m; basalt by the beach's south-east corner; the sea at y 0.
    public static Character Load()
    {
        SceneManager.LoadScene("WilIsland");
        var map = new GameObject("Map").transform;
        int mapLayer = LayerMask.NameToLayer("Map"), terrainLayer = LayerMask.NameToLayer("Terrain");
        var rock = new Material(Shader.Find("W/Peak_Rock")) { name = "Peak rock" };
        rock.SetColor("_Tint", new Color(.55f, .5f, .42f));
        rock.SetColor("_TopColor", new Color(.42f, .55f, .3f));
        rock.SetFloat("_TopColorAmount", .6f);
        var sand = new Material(rock) { name = "Beach sand" };
        sand.SetColor("_Tint", new Color(.9f, .82f, .6f));
        var leaf = new Material(Shader.Find("GD/Foliage")) { name = "Palm leaf" };
        leaf.SetColor("_BaseColor", new Color(.25f, .55f, .2f));

        GameObject Box(string name, Transform parent, Vector3 at, Vector3 size, Material m, int layer)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            go.layer = layer;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            go.transform.localScale = size;
            if (m != null) go.GetComponent<Renderer>().sharedMaterial = m;
            return go;
        }

        Box("Beach Ground", map, new(-20, 0, -360), new(250, 5, 140), sand, terrainLayer);
        Box("Meadow Rock", map, new(-20, 5, -220), new(250, 30, 140), rock, terrainLayer);
        Box("Cliff Foot Terrain", map, new(-20, 34.5f, -105), new(250, 69, 90), rock, terrainLayer);
        Box("Cliff Top Rock", map, new(-20, 50, -10), new(250, 100, 100), rock, mapLayer);
        Box("Ridge Wall", map, new(-20, 90, 100), new(250, 180, 120), rock, mapLayer);
        Box("Summit Rock", map, new(0, 240, 170), new(40, 120, 40), rock, mapLayer);
        Box("Peak Crag Rock", map, new(-12, 315, 192), new(10, 30, 10), rock, mapLayer);
        Box("Basalt Column Rock", map, new(91, 2, -425), new(12, 10, 12), rock, mapLayer);

        var water = new Material(Shader.Find("W/Water")) { name = "Sea" };
        water.SetColor("_WaterColorShallow", new Color(.3f, .75f, .7f));
        water.SetColor("_WaterColorPrimary", new Color(.1f, .4f, .55f));
        Box("Sea Water", map, new(0, 0, -150), new(1000, .2f, 900), water, 0).GetComponent<Collider>().isTrigger = true;

        var plants = new GameObject("Vegetation").transform;
        plants.SetParent(map, false);
        // The vegetation templates are prefabs, inactive at the root, not pieces of the level.
        var palm = new GameObject("PalmTree");
        Box("Trunk", palm.transform, new(0, 3, 0), new(.6f, 6, .6f), null, mapLayer);
        Object.Destroy(Box("Leaves", palm.transform, new(0, 6.5f, 0), new(5, .8f, 5), leaf, mapLayer).GetComponent<Collider>());
        var bush = Box("Bush", null, new(0, .8f, 0), new(2, 1.6f, 2), leaf, mapLayer);
        var urch = Box("Urch", null, new(0, .4f, 0), new(.8f, .8f, .8f), null, mapLayer);
        foreach (var t in new[] { palm, bush, urch }) t.SetActive(false);
        var grouper = plants.gameObject.AddComponent<PropGrouper>();
        grouper.templates = new[] { palm, bush, urch };
        grouper.counts = new[] { 60, 50, 30 };
        grouper.min = new(-145, -430);
        grouper.max = new(105, 190);
        // Palms planted by hand by the beach path, the east station, the car road and the zip line's foot.
        foreach (var at in new Vector3[] { new(-21.5f, 2.5f, -376), new(43, 20, -284), new(80, 20, -230), new(40, 20, -272) })
            Object.Instantiate(palm, at, Quaternion.identity, plants).SetActive(true);

        GameObject Prefab(string name) { var go = new GameObject(name); go.SetActive(false); return go; }
        var segment = Prefab("RopeSegment");
        segment.AddComponent<CapsuleCollider>().height = 1;
        segment.AddComponent<ConfigurableJoint>();
        foreach (bool anti in new[] { false, true })
        {
            var rope = Prefab(anti ? "RopeAnti" : "RopeNative");
            rope.AddComponent<PhotonView>();
            rope.AddComponent<Rope>().ropeSegmentPrefab = segment;
            var spool = Prefab(anti ? "AntiRopeSpool" : "RopeSpool").AddComponent<RopeSpool>();
            spool.isAntiRope = anti;
            spool.ropePrefab = rope;
        }

        var player = new GameObject("Player");
        player.transform.position = new(-60, 20, -248);
        var character = player.AddComponent<Character>();
        character.refs.climbing = player.AddComponent<CharacterClimbing>();
        Character.localCharacter = character;
        var eye = new GameObject("Main Camera");
        eye.AddComponent<Camera>();
        eye.transform.SetPositionAndRotation(new(-60, 24, -252), Quaternion.Euler(0, 180, 0));

        grouper.RunImmediatelySimple();
        return character;
    }
}
