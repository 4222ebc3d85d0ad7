/*
 * Renders the plug-in's icons from SVG markup into Eto bitmaps, and builds the tab icon as a
 * System.Drawing.Icon. Each public icon getter holds an SVG literal and passes it to
 * RenderSvgString. That method checks a static cache keyed by SVG text, logical size, ARGB colour
 * and rounded raster scale. Only on a miss does RasterizeSvgString recolour the markup, rasterise
 * it through Rhino's BitmapFromSvg at a scaled pixel size, and convert it to an Eto bitmap through
 * an in-memory PNG. The logo and tab icon instead read SVG or ICO data from embedded resources
 * through OpenResourceStream, and they are not cached. Screen scale and the platform check feed
 * both the raster size and the cache key, so a logical size gets a new bitmap whenever the
 * resolved raster scale changes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Rhino;
using Eto.Drawing;
using System.Reflection;
using Bitmap = Eto.Drawing.Bitmap;
using Color = System.Drawing.Color;
using Icon = System.Drawing.Icon;

namespace obviVel.Rhino
{
    internal static class SvgHelper
    {
        /// <summary>
        /// Holds every icon rendered through RenderSvgString, with the full SVG text inside each
        /// key. Nothing in this class removes entries, so the cache grows with each distinct size,
        /// colour and raster scale requested.
        /// </summary>
        private static readonly Dictionary<IconCacheKey, Bitmap> CachedIcons = new();

        // --- ICONS ---

        public static Bitmap GetZoomExtentsIcon(int px, Color color)
        {
            // The getters all follow one pattern: an SVG literal drawn in the colour #515151,
            // which RasterizeSvgString swaps for the requested colour. px is a logical size, and
            // the result is cached per markup, size, colour and raster scale.
            string svg = @"<?xml version=""1.0"" encoding=""UTF-8""?><svg id=""idea"" xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 24 24""><defs><style>.cls-1 { fill: #515151; }</style></defs><path class=""cls-1"" d=""M8.16,3.28l-4.38-.05c-.3,0-.54.24-.54.53v4.38c0,.47.57.71.91.38l1.04-1.03c.23-.23.6-.23.83,0l1.82,1.84c.4.41,1.06.41,1.46,0h0c.41-.4.41-1.06,0-1.46l-1.82-1.84c-.23-.23-.23-.6,0-.83l1.04-1.03c.34-.33.1-.91-.37-.91Z""/><path class=""cls-1"" d=""M20.72,8.16l.05-4.38c0-.3-.24-.54-.53-.54h-4.38c-.47,0-.71.57-.38.91l1.03,1.04c.23.23.23.6,0,.83l-1.84,1.82c-.41.4-.41,1.06,0,1.46h0c.4.41,1.06.41,1.46,0l1.84-1.82c.23-.23.6-.23.83,0l1.03,1.04c.33.34.91.1.91-.37Z""/><path class=""cls-1"" d=""M15.84,20.72l4.38.05c.3,0,.54-.24.54-.53v-4.38c0-.47-.57-.71-.91-.38l-1.04,1.03c-.23.23-.6.23-.83,0l-1.82-1.84c-.4-.41-1.06-.41-1.46,0h0c-.41.4-.41,1.06,0,1.46l1.82,1.84c.23.23.23.6,0,.83l-1.04,1.03c-.34.33-.1.91.37.91Z""/><path class=""cls-1"" d=""M3.28,15.84l-.05,4.38c0,.3.24.54.53.54h4.38c.47,0,.71-.57.38-.91l-1.03-1.04c-.23-.23-.23-.6,0-.83l1.84-1.82c.41-.4.41-1.06,0-1.46h0c-.4-.41-1.060-.41-1.46,0l-1.84,1.82c-.23.23-.6.23-.83,0l-1.03-1.04c-.33-.34-.91-.1-.91.37Z""/></svg>".Replace("-1.060-", "-1.06-");
            return RenderSvgString(svg, px, color);
        }

        public static Bitmap GetZoomActualIcon(int px, Color color)
        {
            // The nested groups carry no fill of their own; every shape takes the class rule, so
            // the single colour value covers them all.
            string svg = @"<?xml version=""1.0"" encoding=""UTF-8""?><svg id=""idea"" xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 24 24""><defs><style>.cls-1 { fill: #515151; }</style></defs><g><g><path class=""cls-1"" d=""M7.85,14.83c0,.56-.46,1.02-1.02,1.02s-1.02-.46-1.02-1.02v-5.66c0-.56.46-1.02,1.02-1.02s1.02.46,1.02,1.02v5.66Z""/><path class=""cls-1"" d=""M5.9,10.96c-.48.3-1.1.15-1.4-.32s-.15-1.1.32-1.4l1.48-.93c.48-.3,1.1-.15,1.4.32s.15,1.1-.32,1.4l-1.48.93Z""/></g><g><path class=""cls-1"" d=""M18.54,14.83c0,.56-.46,1.02-1.02,1.02s-1.02-.46-1.02-1.02v-5.66c0-.56.46-1.02,1.02-1.02s1.02.46,1.02,1.02v5.66Z""/><path class=""cls-1"" d=""M16.58,10.96c-.48.3-1.1.15-1.4-.32s-.15-1.1.32-1.4l1.48-.93c.48-.3,1.1-.15,1.4.32s.15,1.1-.32,1.4l-1.48.93Z""/></g><g><circle class=""cls-1"" cx=""11.81"" cy=""10.02"" r=""1.01""/><circle class=""cls-1"" cx=""11.81"" cy=""13.98"" r=""1.01""/></g></g><path class=""cls-1"" d=""M12,23.11C5.88,23.11.89,18.12.89,12S5.88.89,12,.89s11.11,4.98,11.11,11.11-4.98,11.11-11.11,11.11ZM12,2.09C6.54,2.09,2.09,6.54,2.09,12s4.44,9.91,9.91,9.91,9.91-4.44,9.91-9.91S17.46,2.09,12,2.09Z""/></svg>";
            return RenderSvgString(svg, px, color);
        }

        public static Bitmap GetGearIcon(int px, Color color)
        {
            // This icon uses a fill attribute rather than a CSS class. Recolouring is a plain text
            // replace, so it reaches the colour wherever it appears in the markup.
            string svg = @"<?xml version=""1.0"" encoding=""UTF-8""?><svg id=""idea"" xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 24 24""><path fill=""#515151"" d=""M19.14,12.94c.04-.3.06-.61.06-.94c0-.32-.02-.64-.07-.94l2.03-1.58c.18-.14.23-.41.12-.61l-1.92-3.32c-.12-.22-.37-.29-.59-.22l-2.39.96c-.5-.38-1.03-.7-1.62-.94l-.36-2.54c-.04-.24-.24-.41-.48-.41h-3.84c-.24,0-.43.17-.47.41l-.36,2.54c-.59.24-1.13.57-1.62.94l-2.39-.96c-.22-.08-.47,0-.59.22l-1.92,3.32c-.12.21-.07.47.12.61l2.03,1.58c-.05.3-.09.63-.09.94s.02.64.07.94l-2.03,1.58c-.18.14-.23.41-.12.61l1.92,3.32c.12.22.37.29.59.22l2.39-.96c.5.38,1.03.7,1.62.94l.36,2.54c.05.24.24.41.48.41h3.84c.24,0,.44-.17.47-.41l.36-2.54c.59-.24,1.13-.56,1.62-.94l2.39.96c.22.08.47,0,.59-.22l1.92-3.32c.12-.21.07-.47-.12-.61l-2.03-1.58ZM12,15.6c-1.98,0-3.6-1.62-3.6-3.6s1.62-3.6,3.6-3.6s3.6,1.62,3.6,3.6s-1.62,3.6-3.6,3.6Z""/></svg>";
            return RenderSvgString(svg, px, color);
        }

        public static Bitmap GetPencilIcon(int px, Color color)
        {
            string svg = @"<?xml version=""1.0"" encoding=""UTF-8""?><svg id=""idea"" xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 24 24""><defs><style>.cls-1 { fill: #515151; }</style></defs><path class=""cls-1"" d=""M4.8,13l-.68,5.82c-.06.55.4,1.02.95.96l5.82-.62c.59-.06,1.14-.32,1.56-.74l8.07-7.98c.34-.34.34-.89,0-1.23l-5.68-5.74c-.34-.34-.89-.34-1.23,0l-8.07,7.98c-.42.42-.69.96-.75,1.55ZM17.19,8.92c.2-.2.51-.2.71,0s.2.51,0,.71l-5.59,5.59c-.2.2-.51.2-.71,0s-.2-.51,0-.71l5.59-5.59ZM14.35,6.08c.2-.2.51-.2.71,0s.2.51,0,.71l-5.59,5.59c-.2.2-.51.2-.71,0s-.2-.51,0-.71l5.59-5.59ZM6.29,12.68h1c.48,0,.91.31,1.07.76l.48,1.31c.06.16.18.28.34.34l1.31.5c.45.17.74.6.74,1.08v1c0,.29-.22.53-.51.57l-3.25.42c-.36.05-.71-.08-.97-.33l-.94-.95c-.25-.26-.37-.62-.32-.97l.46-3.24c.04-.28.28-.5.57-.49Z""/></svg>";
            return RenderSvgString(svg, px, color);
        }

        public static Bitmap GetClipboardIcon(int px, Color color)
        {
            string svg = @"<?xml version=""1.0"" encoding=""UTF-8""?><svg id=""idea"" xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 24 24""><defs><style>.cls-1 { fill: #515151; }</style></defs><path class=""cls-1"" d=""M19.76,4.66H4.24c-.78,0-1.41.63-1.41,1.41v11.86c0,.78.63,1.41,1.41,1.41h15.53c.78,0,1.41-.63,1.41-1.41V6.07c0-.78-.63-1.41-1.41-1.41ZM7.29,6.5c.94,0,1.71.77,1.71,1.71s-.77,1.71-1.71,1.71-1.71-.77-1.71-1.71.77-1.71,1.71-1.71ZM4.92,18.32c-.86,0-1.33-1.31-.78-2.17l2.48-3.82c.51-.79,1.41-.82,2.03.09l1.05,1.31c.64.9,1.57.86,2.15-.07,0,0,1.53-2.56,1.93-3.31.4-.75,1.46-.88,1.95-.2.5.69,2.62,3.87,4.17,6.24.54.83-.05,1.92-1.04,1.92H4.92Z""/></svg>";
            return RenderSvgString(svg, px, color);
        }

        public static Bitmap GetSaveIcon(int px, Color color)
        {
            string svg = @"<?xml version=""1.0"" encoding=""UTF-8""?><svg id=""idea"" xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 24 24""><defs><style>.cls-1 { fill: #515151; }</style></defs><path class=""cls-1"" d=""M20.64,6.97l-3.54-3.6c-.42-.42-.99-.66-1.58-.66H4.94c-1.23,0-2.22.99-2.22,2.22v14.13c0,1.23.99,2.22,2.22,2.22h14.12c1.23,0,2.22-.99,2.22-2.22v-10.53c0-.58-.23-1.14-.64-1.56ZM6.91,4.11h6.22v2.28c0,.41-.33.74-.74.74h-4.74c-.41,0-.74-.33-.74-.74v-2.28ZM15.54,19.93h-7.21v-6.66c0-.28.23-.51.51-.51h6.19c.28,0,.51.23.51.51v6.66ZM19.92,19.07c0,.48-.39.86-.86.86h-2.16v-6.66c0-1.03-.84-1.87-1.87-1.87h-6.19c-1.03,0-1.87.84-1.87,1.87v6.66h-2.03c-.48,0-.86-.39-.86-.86V4.94c0-.48.39-.86.86-.86h.61v2.32c0,1.16.94,2.09,2.09,2.09h4.74c1.16,0,2.09-.94,2.09-2.09v-2.32h1.03c.23,0,.45.09.61.26l3.54,3.6c.16.16.25.38.25.6v10.53Z""/></svg>";
            return RenderSvgString(svg, px, color);
        }

        public static Bitmap GetListViewIcon(int px, Color color)
        {
            string svg = @"<?xml version=""1.0"" encoding=""UTF-8""?><svg id=""idea"" xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 24 24""><defs><style>.cls-1 { fill: #515151; }</style></defs><path class=""cls-1"" d=""M4.7,6.5c-.44,0-.8-.36-.8-.8s.36-.8.8-.8h14.61c.44,0,.8.36.8.8s-.36.8-.8.8H4.7Z""/><path class=""cls-1"" d=""M4.7,10.7c-.44,0-.8-.36-.8-.8s.36-.8.8-.8h14.61c.44,0,.8.36.8.8s-.36.8-.8.8H4.7Z""/><path class=""cls-1"" d=""M4.7,14.9c-.44,0-.8-.36-.8-.8s.36-.8.8-.8h14.61c.44,0,.8.36.8.8s-.36.8-.8.8H4.7Z""/><path class=""cls-1"" d=""M4.7,19.1c-.44,0-.8-.36-.8-.8s.36-.8.8-.8h14.61c.44,0,.8.36.8.8s-.36.8-.8.8H4.7Z""/></svg>";
            return RenderSvgString(svg, px, color);
        }

        public static Bitmap GetPromptListIcon(int px, Color color)
        {
            // The circles and rounded rectangles share one group fill, so one replacement
            // recolours all six shapes.
            string svg = @"<?xml version=""1.0"" encoding=""UTF-8""?><svg xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 24 24""><g fill=""#515151""><circle cx=""5"" cy=""6.5"" r=""1.1""/><circle cx=""5"" cy=""12"" r=""1.1""/><circle cx=""5"" cy=""17.5"" r=""1.1""/><rect x=""8.5"" y=""5.7"" width=""11"" height=""1.6"" rx=""0.8""/><rect x=""8.5"" y=""11.2"" width=""11"" height=""1.6"" rx=""0.8""/><rect x=""8.5"" y=""16.7"" width=""11"" height=""1.6"" rx=""0.8""/></g></svg>";
            return RenderSvgString(svg, px, color);
        }

        public static Bitmap GetPromptImportIcon(int px, Color color)
        {
            // A stroke-only icon: fill is none and the stroke carries #515151, so the requested
            // colour becomes the line colour. The stroke width is in viewBox units and scales with
            // px.
            string svg = @"<?xml version=""1.0"" encoding=""UTF-8""?><svg xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 24 24""><g fill=""none"" stroke=""#515151"" stroke-width=""1.6"" stroke-linecap=""round"" stroke-linejoin=""round""><path d=""M12 3.5 V14""/><path d=""M7.5 9.5 L12 14 L16.5 9.5""/><path d=""M4.5 16 V18.5 a1.5 1.5 0 0 0 1.5 1.5 H18 a1.5 1.5 0 0 0 1.5 -1.5 V16""/></g></svg>";
            return RenderSvgString(svg, px, color);
        }

        public static Bitmap GetPromptAddIcon(int px, Color color)
        {
            string svg = @"<?xml version=""1.0"" encoding=""UTF-8""?><svg xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 24 24""><g fill=""none"" stroke=""#515151"" stroke-width=""1.6"" stroke-linecap=""round"" stroke-linejoin=""round""><rect x=""4"" y=""4"" width=""16"" height=""16"" rx=""2""/><path d=""M12 8 V16""/><path d=""M8 12 H16""/></g></svg>";
            return RenderSvgString(svg, px, color);
        }

        public static Bitmap GetTrashIcon(int px, Color color)
        {
            string svg = @"<?xml version=""1.0"" encoding=""UTF-8""?><svg xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 24 24""><g fill=""none"" stroke=""#515151"" stroke-width=""1.6"" stroke-linecap=""round"" stroke-linejoin=""round""><path d=""M5 7 H19""/><path d=""M9 7 V5 a1.5 1.5 0 0 1 1.5 -1.5 H13.5 a1.5 1.5 0 0 1 1.5 1.5 V7""/><path d=""M6.5 7 L7.5 19 a1.5 1.5 0 0 0 1.5 1.5 H15 a1.5 1.5 0 0 0 1.5 -1.5 L17.5 7""/><path d=""M10 11 V17""/><path d=""M14 11 V17""/></g></svg>";
            return RenderSvgString(svg, px, color);
        }

        public static Bitmap GetUserIcon(int px, Color color)
        {
            string svg = @"<?xml version=""1.0"" encoding=""UTF-8""?><svg xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 24 24""><g fill=""#515151""><circle cx=""12"" cy=""8.2"" r=""3.7""/><path d=""M5 19.5 c0 -3.6 3.1 -6.5 7 -6.5 s7 2.9 7 6.5 v0.5 a1 1 0 0 1 -1 1 H6 a1 1 0 0 1 -1 -1 z""/></g></svg>";
            return RenderSvgString(svg, px, color);
        }

        public static Bitmap GetCreditIcon(int px, Color color)
        {
            string svg = @"<?xml version=""1.0"" encoding=""UTF-8""?><svg xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 24 24""><path fill=""#515151"" d=""M6.2 4 H17.8 a1 1 0 0 1 0.78 0.37 L21.7 8.4 a1 1 0 0 1 -0.05 1.3 L12.74 19.7 a1 1 0 0 1 -1.49 0 L2.36 9.7 a1 1 0 0 1 -0.06 -1.3 L5.42 4.37 A1 1 0 0 1 6.2 4 Z M6.4 5.7 L4 8.6 H8.3 L9.5 5.7 Z M14.5 5.7 L15.7 8.6 H20 L17.6 5.7 Z M11.05 5.7 L9.85 8.6 H14.15 L12.95 5.7 Z M3.95 10.1 L11.25 18.3 L9.55 10.1 Z M11.1 10.1 L12 18.45 L12.9 10.1 Z M14.45 10.1 L12.75 18.3 L20.05 10.1 Z""/></svg>";
            return RenderSvgString(svg, px, color);
        }

        public static Bitmap GetLoginIcon(int px, Color color)
        {
            string svg = @"<?xml version=""1.0"" encoding=""UTF-8""?><svg xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 24 24""><g fill=""none"" stroke=""#515151"" stroke-width=""1.7"" stroke-linecap=""round"" stroke-linejoin=""round""><path d=""M14 4 H18.5 a1.5 1.5 0 0 1 1.5 1.5 V18.5 a1.5 1.5 0 0 1 -1.5 1.5 H14""/><path d=""M3.5 12 H14""/><path d=""M10 7.5 L14.5 12 L10 16.5""/></g></svg>";
            return RenderSvgString(svg, px, color);
        }

        public static Bitmap GetLogoutIcon(int px, Color color)
        {
            string svg = @"<?xml version=""1.0"" encoding=""UTF-8""?><svg xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 24 24""><g fill=""none"" stroke=""#515151"" stroke-width=""1.7"" stroke-linecap=""round"" stroke-linejoin=""round""><path d=""M10 4 H5.5 a1.5 1.5 0 0 0 -1.5 1.5 V18.5 a1.5 1.5 0 0 0 1.5 1.5 H10""/><path d=""M20.5 12 H10""/><path d=""M16 7.5 L20.5 12 L16 16.5""/></g></svg>";
            return RenderSvgString(svg, px, color);
        }

        public static Bitmap GetGridViewIcon(int px, Color color)
        {
            // Here the colour sits in the CSS stroke rule, which the text replace changes in the
            // same way.
            string svg = @"<?xml version=""1.0"" encoding=""UTF-8""?><svg id=""idea"" xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 24 24""><defs><style>.cls-1 { fill: none; stroke: #515151; stroke-miterlimit: 10; stroke-width: 1.4px; }</style></defs><rect class=""cls-1"" x=""4.13"" y=""4.13"" width=""6.53"" height=""6.53"" rx=""1.17"" ry=""1.17""/><rect class=""cls-1"" x=""13.34"" y=""4.13"" width=""6.53"" height=""6.53"" rx=""1.17"" ry=""1.17""/><rect class=""cls-1"" x=""4.13"" y=""13.34"" width=""6.53"" height=""6.53"" rx=""1.17"" ry=""1.17""/><rect class=""cls-1"" x=""13.34"" y=""13.34"" width=""6.53"" height=""6.53"" rx=""1.17"" ry=""1.17""/></svg>";
            return RenderSvgString(svg, px, color);
        }

        public static Bitmap GetQueueListIcon(int px, Color color)
        {
            string svg = @"<?xml version=""1.0"" encoding=""UTF-8""?><svg xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 24 24""><g fill=""none"" stroke=""#515151"" stroke-width=""1.6"" stroke-linecap=""round"" stroke-linejoin=""round""><circle cx=""12"" cy=""12"" r=""9""/><path d=""M8 9 H16""/><path d=""M8 12 H16""/><path d=""M8 15 H16""/></g></svg>";
            return RenderSvgString(svg, px, color);
        }

        public static Bitmap GetPaletteIcon(int px, Color color)
        {
            string svg = @"<?xml version=""1.0"" encoding=""UTF-8""?><svg id=""idea"" xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 24 24""><defs><style>.cls-1 { fill: #515151; }</style></defs><path class=""cls-1"" d=""M4.82,6.53c-2.79,3.78-2,9.03,2.54,12.37,4.17,3.08,10.34,1.8,12.57-1.22,1.67-2.27.72-4.14-.79-5.25-1.69-1.25-2-1.24-1.49-2.85.82-2.6.63-3.62-1.01-4.83-3.02-2.23-9.03-2-11.81,1.78ZM9.3,16.26c-.46.63-1.34.76-1.97.3s-.76-1.34-.3-1.97,1.34-.76,1.97-.3.76,1.34.3,1.97ZM5.98,12.06c-.63-.46-.76-1.34-.3-1.97s1.34-.76,1.97-.3.76,1.34.3,1.97-1.34.76-1.97.3ZM17.66,16.01c-.62.83-1.79,1.01-2.63.4s-1.01-1.79-.4-2.63,1.79-1.01,2.63-.4,1.01,1.79.4,2.63ZM10.74,7.99c-.46.63-1.34.76-1.97.3s-.76-1.34-.3-1.97,1.34-.76,1.97-.3.76,1.34.3,1.97ZM15.43,7.95c-.46.63-1.34.76-1.97.3s-.76-1.34-.3-1.97,1.34-.76,1.97-.3.76,1.34.3,1.97Z""/></svg>";
            return RenderSvgString(svg, px, color);
        }

        public static Bitmap GetEraserIcon(int px, Color color)
        {
            string svg = @"<?xml version=""1.0"" encoding=""UTF-8""?><svg id=""idea"" xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 24 24""><defs><style>.cls-1 { fill: #515151; }</style></defs><path class=""cls-1"" d=""M19.65,19.5h0s-8.21,0-8.21,0l8.5-8.5c.85-.85.85-2.22,0-3.06l-3.97-3.97c-.84-.84-2.22-.84-3.06,0L4.06,12.82c-.85.85-.85,2.22,0,3.06l3.65,3.65c.73.73,1.71,1.13,2.74,1.13h9.2c.32,0,.58-.26.58-.58s-.26-.58-.58-.58ZM10.16,18.67c-.36.36-.95.36-1.31,0l-3.62-3.61c-.36-.36-.36-.95,0-1.31l5.36-5.35c.36-.36.95-.36,1.31,0l3.61,3.61c.36.36.36.95,0,1.31l-5.35,5.35Z""/></svg>";
            return RenderSvgString(svg, px, color);
        }

        public static Bitmap GetSaveAsIcon(int px, Color color)
        {
            string svg = @"<?xml version=""1.0"" encoding=""UTF-8""?><svg id=""idea"" xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 24 24""><defs><style>.cls-1 { fill: #515151; }</style></defs><path class=""cls-1"" d=""M18.71,9.85c0,.55-.45,1-1,1s-1-.45-1-1v-1.83c0-.37-.3-.67-.67-.67h-1.83c-.55,0-1-.45-1-1s.45-1,1-1h1.83c.37,0,.67-.3.67-.67v-1.83c0-.55.45-1,1-1s1,.45,1,1v1.83c0,.37.3.67.67.67h1.83c.55,0,1,.45,1,1s-.45,1-1,1h-1.83c-.37,0-.67.3-.67.67v1.83Z""/><path class=""cls-1"" d=""M21.21,8.35h-1.5v1.5c0,1.1-.9,2-2,2s-2-.9-2-2v-1.5h-1.5c-1.1,0-2-.9-2-2s.9-2,2-2h1.5v-1.5s0-.06,0-.1c-.07,0-.15-.02-.22-.02H4.92c-1.23,0-2.22.99-2.22,2.22v14.13c0,1.23.99,2.22,2.22,2.22h14.12c1.23,0,2.22-.99,2.22-2.22v-10.53c0-.07-.01-.13-.02-.2,0,0-.02,0-.03,0ZM6,6.41v-2.28h6.03v2.28c0,.41-.33.74-.74.74h-4.56c-.41,0-.74-.33-.74-.74ZM17.71,19.94H6.36v-6.37c0-.44.36-.8.8-.8h9.74c.44,0,.8.36.8.8v6.37Z""/></svg>";
            return RenderSvgString(svg, px, color);
        }

        public static Bitmap GetPlusMathIcon(int px, Color color)
        {
            // This markup has a 30-unit viewBox and no XML declaration. BitmapFromSvg still gets a
            // square bitmap of the scaled size, so the drawing is fitted to the same pixel size as
            // the 24-unit icons.
            string svg = @"<svg fill=""#515151"" xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 30 30""><path d=""M 14.970703 2.9726562 A 2.0002 2.0002 0 0 0 13 5 L 13 13 L 5 13 A 2.0002 2.0002 0 1 0 5 17 L 13 17 L 13 25 A 2.0002 2.0002 0 1 0 17 25 L 17 17 L 25 17 A 2.0002 2.0002 0 1 0 25 13 L 17 13 L 17 5 A 2.0002 2.0002 0 0 0 14.970703 2.9726562 z""/></svg>";
            return RenderSvgString(svg, px, color);
        }

        public static Bitmap GetMinusMathIcon(int px, Color color)
        {
            string svg = @"<svg fill=""#515151"" xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 30 30""><path d=""M 5 13 A 2.0002 2.0002 0 1 0 5 17 L 25 17 A 2.0002 2.0002 0 1 0 25 13 L 5 13 z""/></svg>";
            return RenderSvgString(svg, px, color);
        }

        public static Bitmap GetPickColorIcon(int px, Color color)
        {
            string svg = @"<?xml version=""1.0"" encoding=""UTF-8""?><svg id=""idea"" xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 24 24""><defs><style>.cls-1 { fill: #515151; }</style></defs><path class=""cls-1"" d=""M19.23,4.77h0c.85.85.85,2.23,0,3.08l-1.29,1.29-3.08-3.08,1.29-1.29c.85-.85,2.23-.85,3.08,0Z""/><path class=""cls-1"" d=""M13.6,8.48l1.92,1.92c.32.32.32.84,0,1.16l-6.98,6.98c-.45.45-1.04.75-1.67.86l-2.03.47c-.42.07-.78-.29-.71-.71l.47-2.03c.11-.63.41-1.22.86-1.67l6.98-6.98c.32-.32.84-.32,1.16,0Z""/><path class=""cls-1"" d=""M18.71,9.43c.35.35.35.92,0,1.27s-.92.35-1.27,0l-4.13-4.13c-.35-.35-.35-.92,0-1.27s.92-.35,1.27,0l4.13,4.13Z""/></svg>";
            return RenderSvgString(svg, px, color);
        }

        public static Bitmap GetObviVelIcon(int px)
        {
            try
            {
                // The logo keeps its own colours because it skips RenderSvgString. It is neither
                // recoloured nor cached, so the resource is read and rasterised again on every
                // call.
                using var stream = OpenResourceStream("obviVel.svg");
                // A missing resource gives null rather than an exception, so callers must handle a
                // null bitmap.
                if (stream == null) return null;
                using var reader = new StreamReader(stream);
                string svg = reader.ReadToEnd();

                // px is in logical pixels; the bitmap is rendered at the size ScaleLogicalPixels
                // derives from the screen scale and platform.
                int rasterPx = ScaleLogicalPixels(px);

                using System.Drawing.Bitmap bmp = global::Rhino.UI.DrawingUtilities.BitmapFromSvg(svg, rasterPx, rasterPx);
                if (bmp == null) return null;
                using var ms = new MemoryStream();
                // Saving to PNG in memory turns the System.Drawing bitmap into an Eto bitmap. The
                // Seek is needed because Save leaves the position at the end, where the Eto
                // constructor would otherwise start reading.
                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                ms.Seek(0, SeekOrigin.Begin);
                return new Bitmap(ms);
            }
            catch (Exception ex)
            {
                // Any failure, including an SVG rendering error, is written to the Rhino command
                // line and reported to the caller as null.
                RhinoApp.WriteLine("[obviVel] GetObviVelIcon Error: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Picks the tab icon source in this order: on macOS the SVG rendering first, then an
        /// embedded ICO, then the SVG rendering as a last resort. On macOS, a failed first attempt
        /// therefore goes through the ICO path and can run the same SVG path a second time.
        /// </summary>
        public static Icon GetTabIcon(int px)
        {
            try
            {
                // Mac: den fiarbigen SVG direkt rasterisieren (ICO-Streams haben
                // auf macOS/Avalonia inkonsistente Alpha-Kanaele -> Checkerboard,
                // und sind dort auf 128px begrenzt -> verschwommen).
                if (IsMacOS())
                {
                    Icon svgIcon = RenderTabIconFromSvg(px);
                    if (svgIcon != null) return svgIcon;
                }

                // Windows: eingebettetes ICO
                using (var stream = OpenResourceStream("obviVel.ico"))
                {
                    // Icon(stream, width, height) selects the image in the ICO that best matches
                    // the requested size. The stream is disposed once the constructor returns.
                    if (stream != null) return new Icon(stream, px, px);
                }

                // Fallback (z.B. Mac, falls kein ICO eingebettet ist): SVG in ein
                // echtes PNG-ICO umwandeln (statt Rohbytes als ICO zu tarnen)
                return RenderTabIconFromSvg(px);
            }
            catch (Exception ex)
            {
                // As with the bitmap getters, an exception is logged and turned into a null icon.
                RhinoApp.WriteLine("[obviVel] GetTabIcon Error: " + ex.Message);
                return null;
            }
        }

        // Rendert obviVel.svg als System.Drawing.Icon, das intern ein echtes
        // PNG-ICO ist
        private static Icon RenderTabIconFromSvg(int px)
        {
            // Reads and rasterises the resource the same way as GetObviVelIcon, but wraps the
            // result as ICO bytes because the Icon constructor reads ICO data, not a plain bitmap
            // stream.
            using var stream = OpenResourceStream("obviVel.svg");
            if (stream == null) return null;
            using var reader = new StreamReader(stream);
            string svg = reader.ReadToEnd();

            int rasterPx = ScaleLogicalPixels(px);

            using System.Drawing.Bitmap bmp = global::Rhino.UI.DrawingUtilities.BitmapFromSvg(svg, rasterPx, rasterPx);
            if (bmp == null) return null;
            // The bitmap has the scaled raster size while the Icon is requested at logical px.
            // With only one image in the ICO, that image is the one the constructor takes.
            using var icoStream = new MemoryStream(BitmapToIcoBytes(bmp));
            return new Icon(icoStream, px, px);
        }

        // PNG in ein minimales ICO-Paket einpacken (ICONDIR + ICONDIRENTRY)
        private static byte[] BitmapToIcoBytes(System.Drawing.Bitmap bmp)
        {
            // The whole PNG file becomes the data of the single image, which the ICO format
            // accepts in place of a BMP payload.
            byte[] png;
            using (var pngStream = new MemoryStream())
            {
                bmp.Save(pngStream, System.Drawing.Imaging.ImageFormat.Png);
                png = pngStream.ToArray();
            }

            using var ms = new MemoryStream();
            using var bw = new BinaryWriter(ms);
            // This is the 6-byte ICONDIR header: reserved, type and image count, each written by
            // BinaryWriter as a little-endian 16-bit value.
            bw.Write((short)0); // reserved
            bw.Write((short)1); // type: icon
            bw.Write((short)1); // image count
            // The directory entry stores each dimension in one byte, where 0 means 256. A 48 px
            // bitmap writes 48, while 256 px and 512 px both write 0.
            bw.Write((byte)(bmp.Width >= 256 ? 0 : bmp.Width));   // width (0 = 256+)
            bw.Write((byte)(bmp.Height >= 256 ? 0 : bmp.Height)); // height
            bw.Write((byte)0);  // palette size
            bw.Write((byte)0);  // reserved
            bw.Write((short)1); // planes
            bw.Write((short)32); // bit count
            // Two Int32 fields follow: the PNG byte count, then the offset where the PNG starts.
            // That offset is the 6-byte header plus one 16-byte entry.
            bw.Write(png.Length); // data size
            bw.Write(22);         // data offset (6 + 16)
            // The PNG follows directly at offset 22, so the returned array is 22 + png.Length
            // bytes long.
            bw.Write(png);
            return ms.ToArray();
        }

        // --- RENDERER ---

        private static Bitmap RenderSvgString(string svgText, int px, System.Drawing.Color col)
        {
            // Cache-Key enthält Logicalle Pixelgroesse + RasterScale, damit
            // gerenderte Icons nicht faelschlich weiterverwendet werden, wenn
            // sich die UI-Skalierung aendert.
            var cacheKey = IconCacheKey.From(svgText, px, col);
            // A lookup hits only when SVG text, logical size, full ARGB colour and rounded raster
            // scale all match. The key keeps alpha even though rendering drops it, so colours that
            // differ only in alpha are rendered and stored separately.
            if (CachedIcons.TryGetValue(cacheKey, out Bitmap cachedBitmap))
            {
                return cachedBitmap;
            }
            Bitmap rendered = RasterizeSvgString(svgText, px, col);
            // The result is stored even when RasterizeSvgString returned null, so later calls with
            // the same key return that null from the cache.
            CachedIcons[cacheKey] = rendered;
            return rendered;
        }

        private static Bitmap RasterizeSvgString(string svgText, int px, System.Drawing.Color col)
        {
            try
            {
                // Only red, green and blue are written, each as two uppercase hex digits:
                // Color.FromArgb(128, 0, 128, 255) becomes #0080FF, with the alpha dropped.
                string hexColor = $"#{col.R:X2}{col.G:X2}{col.B:X2}";
                // Plain text replace of the colour used by every icon literal in this class.
                // Markup written with any other colour value keeps it unchanged.
                svgText = svgText.Replace("#515151", hexColor);

                int rasterPx = ScaleLogicalPixels(px);

                using System.Drawing.Bitmap bmp = global::Rhino.UI.DrawingUtilities.BitmapFromSvg(svgText, rasterPx, rasterPx);
                // A null from BitmapFromSvg becomes a null result; it is not treated as an
                // exception.
                if (bmp == null) return null;
                using MemoryStream ms = new MemoryStream();
                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                ms.Seek(0, SeekOrigin.Begin);
                // The Eto bitmap is built from the PNG before the using declarations dispose both
                // the System.Drawing bitmap and the memory stream at the end of the method.
                return new Bitmap(ms);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("[obviVel] RasterizeSvgString Error: " + ex.Message);
                return null;
            }
        }

        private static Stream OpenResourceStream(string partialName)
        {
            // Resources are looked up only in this assembly, and the caller owns and must dispose
            // the returned stream.
            Assembly assembly = Assembly.GetExecutingAssembly();
            // First tries the full manifest name: "obviVel.svg" is looked up as
            // "obviVel.Rhino.obviVel.svg".
            string exactName = "obviVel.Rhino." + partialName;
            Stream stream = assembly.GetManifestResourceStream(exactName);
            if (stream != null) return stream;
            // Fallback for resources embedded under another prefix or folder: the first name
            // ending with partialName, ignoring case, wins. A name like
            // "obviVel.Rhino.Assets.obviVel.svg" would match, and null is returned when nothing
            // does.
            string match = assembly.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith(partialName, StringComparison.OrdinalIgnoreCase));
            return match == null ? null : assembly.GetManifestResourceStream(match);
        }

        /// <summary>
        /// Rendert Icons an die UI-Skalierung angepasst, bleibt aber visuell
        /// konsistent: logische Pixel in der UI bleiben gleich gross.
        /// </summary>
        private static int ScaleLogicalPixels(int logicalPx)
        {
            // The logical-to-raster conversion is delegated to the IconRasterScale helper with the
            // current screen scale and platform flag. The render size and the cache key's raster
            // scale therefore come from the same inputs.
            return obviVel.Core.Utilities.IconRasterScale.ScalePixels(
                logicalPx, GetScreenScale(), IsMacOS());
        }

        private static float GetIconRasterScale()
        {
            // Used only for the cache key. It is evaluated on every lookup, so a change in screen
            // scale takes effect on the next icon request.
            return obviVel.Core.Utilities.IconRasterScale.Resolve(
                GetScreenScale(), IsMacOS());
        }

        private static float GetScreenScale()
        {
            try
            {
                // Only the primary screen is consulted, so icons shown on a secondary screen with
                // another scale still use the primary value. A null screen falls back to 1.
                return Eto.Forms.Screen.PrimaryScreen?.Scale ?? 1.0f;
            }
            catch
            {
                // Headless/Test-Umgebungen ohne Screen: Standardwert
                return 1.0f;
            }
        }

        private static bool IsMacOS()
        {
            // Runtime OS check, used to choose the tab icon source and passed to the raster-scale
            // helper.
            return RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
        }

        /// <summary>
        /// The record struct gives value equality over all four fields, comparing the SVG by full
        /// string content, so two getters with identical markup would share cache entries.
        /// </summary>
        private readonly record struct IconCacheKey(string SvgText, int LogicalPx, int Argb, int RasterScale)
        {
            public static IconCacheKey From(string svgText, int logicalPx, System.Drawing.Color color)
            {
                // The scale is stored as a rounded percentage so small float differences do not
                // split keys: 1.5 becomes 150, 1.25 becomes 125, and 1.2549 and 1.2501 both become
                // 125.
                int rasterScale = (int)Math.Round(GetIconRasterScale() * 100);
                return new IconCacheKey(svgText, logicalPx, color.ToArgb(), rasterScale);
            }
        }
    }
}
