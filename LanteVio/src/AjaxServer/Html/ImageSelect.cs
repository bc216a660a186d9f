/*
 * Builds a clickable image picker as a table, with an optional caption for each image. It lays the
 * images out either as two rows (captions, then images) or as one row per image. Clicking an image
 * gives it a border of 5 and every other image 0, then raises ImageChanged with the ImageInfo that
 * image was built from. The label/image pairs in _Items keep the input order and are shared by
 * both the layout and the selection code.
 */
using System.Collections.Generic;

namespace LanteVio.AjaxServer.Html
{
    public class ImageSelect : Table
    {
        public class ImageInfo
        {
            public ImageInfo()
            {
            }

            public string Name { get; set; }
            public string ImageUrl { get; set; }
            public byte[] ImageData { get; set; }
        }

        public delegate void ImageChangedDelegate(ImageInfo image);

        public event ImageChangedDelegate ImageChanged;

        /// <summary>
        /// Pairs each caption label with its image, in input order; SelectImage walks every pair to
        /// reset the borders.
        /// </summary>
        private List<KeyValuePair<Label, Image>> _Items;

        public ImageSelect(bool showName, bool horizontal, IEnumerable<ImageInfo> images)
        {
            _Items = new List<KeyValuePair<Label, Image>>();

            foreach (ImageInfo info in images)
            {
                // Copied inside the loop so each click handler captures its own ImageInfo rather
                // than a shared loop variable.
                ImageInfo closureInfo = info;
                Image img = new Image();
                img.OnClick += delegate(string value)
                {
                    // The border is updated before the event is raised, so handlers already see
                    // the new selection drawn.
                    SelectImage(img);
                    SelectedChanged(closureInfo);
                };
                img.Data = info.ImageData;
                _Items.Add(new KeyValuePair<Label, Image>(
                    new Label(info.Name),
                    img));
            }

            // Horizontal layout: with showName and three images this adds two rows of three cells
            // (captions, then images); without showName it adds only the image row.
            if (horizontal)
            {
                List<Element> names = new List<Element>();
                List<Element> imageElements = new List<Element>();
                foreach (KeyValuePair<Label, Image> pair in _Items)
                {
                    names.Add(pair.Key);
                    imageElements.Add(pair.Value);
                }
                if (showName)
                {
                    AddRow(names.ToArray());
                }
                AddRow(imageElements.ToArray());
            }
            else
            {
                // Vertical layout: one row per image, with the caption cell placed before the
                // image cell when showName is set.
                foreach (KeyValuePair<Label, Image> pair in _Items)
                {
                    if (showName)
                    {
                        AddRow(pair.Key, pair.Value);
                    }
                    else
                    {
                        AddRow(pair.Value);
                    }
                }
            }

        }

        private void SelectedChanged(ImageInfo image)
        {
            // The event is raised only when at least one handler is subscribed.
            if (ImageChanged != null)
            {
                ImageChanged(image);
            }
        }

        private void SelectImage(Image image)
        {
            foreach (KeyValuePair<Label, Image> icon in _Items)
            {
                // Compares by reference, so only the clicked Image gets width 5 and every other
                // image is reset to 0.
                icon.Value.Border = icon.Value != image ? 0 : 5;
            }
        }

    }
}
