/*
 * Plain data types that the control hands to COM hosts: cameras, which ScanForCamerasEx also uses
 * for groups linked by ObjectID and ParentID, and PTZ presets, each with a List-derived
 * collection. ToString gives the one-line form that the example host prints for each item.
 */
using System;
using System.Collections.Generic;
using VideoOS.Platform;

namespace MilestoneNetAx.Model
{
    public class MilestoneCamera
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public bool IsPTZ { get; set; }
        public Item Item { get; set; }
        public Int64 ObjectID { get; set; }
        /// <summary>
        /// In the tests, a top group has 9999 here, and a camera has the ObjectID of its group.
        /// </summary>
        public Int64 ParentID { get; set; }
        /// <summary>In the tree of ScanForCamerasEx: 1 for a group, 2 for a camera.</summary>
        public int Type { get; set; }

        public override string ToString() =>
            $"ID={ID}; Name={Name}; IsPTZ={IsPTZ}; Type={Type}; ObjectID={ObjectID}; ParentID={ParentID}";
    }

    public class MilestoneCameraColl : List<MilestoneCamera>
    {
    }

    public class MilestonePreset
    {
        public string ID { get; set; }
        public string Name { get; set; }

        public override string ToString() => $"ID={ID}; Name={Name}";
    }

    public class MilestonePresets : List<MilestonePreset>
    {
    }
}
