using System;

namespace LanteVio
{
    public class VolumeGroup
    {
        private string _Name;

        public VolumeGroup(string name)
        {
            _Name = name;
        }

        private void Execute(string command, params string[] args)
        {

        }

        public void CreateLogicalVolume(string name, UInt64 size)
        {
            Execute("lvcreate", "--size", size.ToString(), "--name", name, _Name);
        }

        public void CreateSnapshot(string originalName, string snapshotName, UInt64 size)
        {
            Execute("lvcreate", "--size", size.ToString(), "--name", snapshotName, _Name + "/" + originalName);
        }

        public void RemoveLogicalVolume(string name)
        {
            Execute("lvremove", name);
        }
    }
}
