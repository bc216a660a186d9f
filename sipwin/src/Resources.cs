/*
 * Builds the app's buttons, screen, icon and sound list from image and wave files whose paths come
 * from Common.GetAbsoluteFileName. Plain buttons load five separate PNGs per name, while tab
 * buttons derive their three looks from one PNG by recoloring it. Each call loads fresh images, so
 * every returned control gets its own pictures.
 */
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Xml.Serialization;

using LanteVio;

namespace sipwin
{
    public static class Resources
    {
        /// <summary>
        /// Arguments follow CButton's order (active-up, active-down, inactive-up, inactive-down,
        /// disabled), taken from the suffixes -active, -touch, none, -active_touch and -dis. A
        /// missing file makes Image.FromFile throw, so each name needs all five PNGs.
        /// </summary>
        private static CButton BuildButton(string name)
        {
            return new CButton(
                Image.FromFile(
                    Common.GetAbsoluteFileName("graphic/Button_" + name + "-active.png")),
                Image.FromFile(
                    Common.GetAbsoluteFileName("graphic/Button_" + name + "-touch.png")),
                Image.FromFile(
                    Common.GetAbsoluteFileName("graphic/Button_" + name + ".png")),
                Image.FromFile(
                    Common.GetAbsoluteFileName("graphic/Button_" + name + "-active_touch.png")),
                Image.FromFile(
                    Common.GetAbsoluteFileName("graphic/Button_" + name + "-dis.png")));
        }

        private static CButton BuildTabButton(string name)
        {
            // The cast holds because Image.FromFile returns a Bitmap for PNG files.
            var image = (Bitmap)Image.FromFile(
                Common.GetAbsoluteFileName("graphic/Tab_" + name + ".png"));
            // Tints the whole shape black for active, dark gray for inactive and light gray for
            // disabled; the source can then be disposed, since SetColor returns copies.
            var ia = ImageManipulation.SetColor(image, Color.Black);
            var ii = ImageManipulation.SetColor(image, Color.DarkGray);
            var id = ImageManipulation.SetColor(image, Color.LightGray);
            image.Dispose();

            // Pressed and released look the same; HasState lets the active flag choose between
            // black and gray.
            return new CButton(ia, ia, ii, ii, id)
            {
                HasState = true
            };
        }

        /// <summary>
        /// Recolors only near-black pixels, each channel within 1 of black, and leaves the tab
        /// image's other colors intact; unlike BuildTabButton, HasState stays false.
        /// </summary>
        private static CButton BuildTabButtonFromBlack(string name)
        {
            var image = (Bitmap)Image.FromFile(
                Common.GetAbsoluteFileName("graphic/Tab_" + name + ".png"));
            // Black to black still copies the bitmap, so ia does not depend on the source disposed
            // below.
            var ia = ImageManipulation.ChangeColor(image, Color.Black, Color.Black, 1);
            var ii = ImageManipulation.ChangeColor(image, Color.Black, Color.DarkGray, 1);
            var id = ImageManipulation.ChangeColor(image, Color.Black, Color.LightGray, 1);
            image.Dispose();

            return new CButton(ia, ia, ii, ii, id);
        }

        public static Icon BuildIcon()
        {
            var image = (Bitmap)Image.FromFile(
                Common.GetAbsoluteFileName("graphic/Icon.png"));
            // The icon comes from a GDI handle made from the bitmap; the handle holds its own copy.
            var icon = Icon.FromHandle(image.GetHicon());
            image.Dispose();
            return icon;
        }

        public static CButton BuildButtonSpeak()
        {
            return BuildButton("Speak");
        }

        public static CButton BuildButtonLight()
        {
            return BuildButton("Light");
        }

        public static CButton BuildButtonMicroOff()
        {
            return BuildButton("MicroOff");
        }

        public static CButton BuildButtonRingerOff()
        {
            return BuildButton("RingerOff");
        }

        public static CButton BuildButtonSpecial()
        {
            return BuildButton("Special");
        }

        public static CButton BuildButtonSpeakerOff()
        {
            return BuildButton("SpeakerOff");
        }

        public static CButton BuildButtonTabDoor()
        {
            return BuildTabButton("Door");
        }

        public static CButton BuildButtonTabCallList()
        {
            return BuildTabButton("CallList");
        }

        public static CButton BuildButtonTabSettings()
        {
            return BuildTabButton("Settings");
        }

        public static CButton BuildButtonTabCamera()
        {
            return BuildTabButton("Camera");
        }

        public static CButton BuildButtonDoor()
        {
            return BuildButton("Door");
        }

        public static PictureBox BuildScreen()
        {
            var picture = new PictureBox();
            picture.Dock = DockStyle.Fill;
            picture.Image = Image.FromFile(
                Common.GetAbsoluteFileName("graphic/MELTENEX_Screen.png"));
            // Zoom keeps the image's aspect ratio when the screen is resized.
            picture.SizeMode = PictureBoxSizeMode.Zoom;
            return picture;
        }

        /// <summary>
        /// Returns bare names without folder or .wav extension; GetSoundFileName turns such a name
        /// back into a full path.
        /// </summary>
        public static string[] GetSounds()
        {
            var sounds = Directory.GetFiles(Common.GetAbsoluteFileName("sound"), "*.wav");
            for (int i = 0; i < sounds.Length; i++)
                sounds[i] = Path.GetFileNameWithoutExtension(sounds[i]);
            return sounds;
        }

        public static string GetSoundFileName(string name)
        {
            return Path.Combine(Common.GetAbsoluteFileName("sound"), name + ".wav");
        }
    }
}
