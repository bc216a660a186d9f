/*
 * Runs the LVM command-line tools against one volume group, throwing ApplicationException with the
 * error output when a tool exits with a non-zero code. Volumes inside the group are addressed as
 * "group/volume".
 */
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
            string output, error;
            if (LanteVio.Utils.Executer.Execute(command, null, out output, out error, args) != 0)
                throw new ApplicationException(error);
        }

        public void CreateLogicalVolume(string name, UInt64 size)
        {
            Execute("lvcreate", "--size", size.ToString(), "--name", name, _Name);
        }

        public void CreateSnapshot(string originalName, string snapshotName, UInt64 size)
        {
            Execute("lvcreate", "--snapshot", "--size", size.ToString(), "--name", snapshotName, _Name + "/" + originalName);
        }

        public void RemoveLogicalVolume(string name)
        {
            // -f removes the volume without asking for confirmation.
            Execute("lvremove", "-f", _Name + "/" + name);
        }
    }
}
