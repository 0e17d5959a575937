/*
 * The stand-in host's saved world: every placed object with its network ID, prefab, position and
 * ZDO values (a chest's contents are among them), as JSON.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine;

namespace ArmorGalleryHost
{
    /// <summary>
    /// Stores the world as indented JSON text, unlike the game's own world save, which is a binary
    /// file.
    /// </summary>
    public static class WorldFile
    {
        public class SavedObject
        {
            public string Prefab { get; set; }
            public float[] Pos { get; set; }
            public int Width { get; set; }
            public int Height { get; set; }
            public long UserID { get; set; }
            public uint ID { get; set; }
            public long Owner { get; set; }
            public Dictionary<int, int> Ints { get; set; }
            public Dictionary<int, long> Longs { get; set; }
            public Dictionary<int, string> Strings { get; set; }
            public Dictionary<int, float[]> Vec3s { get; set; }
            public Dictionary<int, long[]> ZDOIDs { get; set; }

            [System.Text.Json.Serialization.JsonIgnore]
            public Vector3 Position => new Vector3(Pos[0], Pos[1], Pos[2]);

            /// <summary>
            /// Rebuilds only int, long, string, vector and ZDOID values. A game ZDO can also hold
            /// floats, rotations and byte arrays, and those do not survive a save here.
            /// </summary>
            public ZDO ToZDO() => new ZDO
            {
                m_uid = new ZDOID(UserID, ID),
                m_owner = Owner,
                m_ints = Ints,
                m_longs = Longs,
                m_strings = Strings,
                m_vec3 = Vec3s.ToDictionary(p => p.Key, p => new Vector3(p.Value[0], p.Value[1], p.Value[2])),
                m_zdoids = ZDOIDs.ToDictionary(p => p.Key, p => new ZDOID(p.Value[0], (uint)p.Value[1])),
            };
        }

        public static List<SavedObject> Read(string path) => JsonSerializer.Deserialize<List<SavedObject>>(File.ReadAllText(path));

        public static void Write(string path, IEnumerable<ZNetView> views)
        {
            List<SavedObject> saved = views.Select(v =>
            {
                ZDO zdo = v.GetZDO();
                Vector3 p = v.transform.position;
                Container chest = v.GetComponent<Container>();
                return new SavedObject
                {
                    Prefab = Utils.GetPrefabName(v.gameObject),
                    Pos = new[] { p.x, p.y, p.z },
                    Width = chest != null ? chest.m_width : 0,
                    Height = chest != null ? chest.m_height : 0,
                    UserID = zdo.m_uid.UserID,
                    ID = zdo.m_uid.ID,
                    Owner = zdo.m_owner,
                    Ints = zdo.m_ints,
                    Longs = zdo.m_longs,
                    Strings = zdo.m_strings,
                    Vec3s = zdo.m_vec3.ToDictionary(e => e.Key, e => new[] { e.Value.x, e.Value.y, e.Value.z }),
                    ZDOIDs = zdo.m_zdoids.ToDictionary(e => e.Key, e => new[] { e.Value.UserID, (long)e.Value.ID }),
                };
            }).ToList();
            File.WriteAllText(path, JsonSerializer.Serialize(saved, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
