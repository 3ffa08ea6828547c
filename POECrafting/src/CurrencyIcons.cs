/*
 * Turns a PNG embedded as "POECrafting.Icons.<Currency>.png" into a sprite, throwing when the
 * resource is missing or cannot be decoded.
 */
using System;
using System.IO;
using POECrafting.Core;
using UnityEngine;

namespace POECrafting
{
    internal static class CurrencyIcons
    {
        internal static Sprite Load(Currency currency)
        {
            string name = "POECrafting.Icons." + currency + ".png";
            using (Stream stream = typeof(CurrencyIcons).Assembly.GetManifestResourceStream(name)
                ?? throw new InvalidOperationException("Missing currency icon: " + name))
            using (MemoryStream buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                // The 2×2 size is only a placeholder, because LoadImage replaces the texture with
                // the decoded image size.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                {
                    name = CurrencyItems.Prefab(currency) + "_Icon",
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear
                };
                if (!Jotunn.Utils.AssetUtils.LoadImage(texture, buffer.ToArray()))
                {
                    // Destroys the unused texture before throwing.
                    UnityEngine.Object.Destroy(texture);
                    throw new InvalidOperationException("Cannot decode currency icon: " + name);
                }
                // Uploads the pixels and marks the texture non-readable, which releases its
                // CPU-side copy.
                texture.Apply(false, true);
                // The pivot is centred, and pixels-per-unit equals the width, so the sprite is one
                // unit wide.
                Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f), texture.width);
                sprite.name = texture.name;
                return sprite;
            }
        }
    }
}
