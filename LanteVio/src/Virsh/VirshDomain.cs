/*
 * Wraps the virsh command-line tool for one named libvirt domain. Each operation runs virsh with
 * the command, the domain name and any extra arguments. A non-zero exit code throws VirshException
 * carrying the tool's error output. Calls return only after virsh exits.
 */
using System.Collections.Generic;
using LanteVio.Utils;

namespace LanteVio.Virsh
{
    public class VirshDomain
    {
        private string _DomainName;

        public VirshDomain(string domainName)
        {
            _DomainName = domainName;
        }

        private string Exec(string command, params string[] args)
        {
            List<string> argslist = new List<string>();
            argslist.Add(command);
            // virsh restore takes only the saved file, which names the domain itself.
            if (command != "restore")
                argslist.Add(_DomainName);
            argslist.AddRange(args);

            string output, error;
            // The second argument, null, is passed through to Executer unchanged; the output is
            // returned to the caller only when the exit code is 0.
            if (Executer.Execute("virsh", null, out output, out error, argslist.ToArray()) != 0)
            {
                throw new VirshException(error);
            }
            return output;
        }

        public void Shutdown(bool hard)
        {
            if (hard)
            {
                // A hard shutdown uses destroy, which stops the domain at once; otherwise the
                // guest is asked to shut down.
                Exec("destroy");
            }
            else
            {
                Exec("shutdown");
            }
        }

        public void Start()
        {
            Exec("start");
        }

        public void Suspend()
        {
            Exec("suspend");
        }

        public void Resume()
        {
            Exec("resume");
        }

        public void Reset()
        {
            Exec("reset");
        }

        public void Save(string file)
        {
            Exec("save", file);
        }

        public void Restore(string file)
        {
            Exec("restore", file);
        }


        public void ScreenShot(string file)
        {
            ScreenShot(file, 0);
        }

        /// <summary>
        /// The screen number is passed as "--screen N", and the one-argument overload uses screen
        /// 0.
        /// </summary>
        public void ScreenShot(string file, int screen)
        {
            Exec("screenshot", file, "--screen", screen.ToString());
        }

        public void SetMem(uint size)
        {
            Exec("setmem", size.ToString());
        }

        public void SetMaxMem(uint size)
        {
            Exec("setmaxmem", size.ToString());
        }

        public void AttachDisk(string source, string target)
        {
            // Attaches the source as a raw block device through the qemu driver, under the given
            // target device name.
            Exec("attach-disk", source, target, "--driver", "qemu", "--subdriver", "raw", "--sourcetype", "block");
        }

        public void DetachDisk(string target)
        {
            Exec("detach-disk", target);
        }
    }

    public class Virsh
    {
    }
}
