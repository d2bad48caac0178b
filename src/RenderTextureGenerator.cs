/*
 * Creates render textures, and turns a part into a 96×96 thumbnail by rendering it offscreen and
 * copying the pixels back.
 */
using UnityEngine;

public class RenderTextureGenerator
{
    public static RenderTexture generateRenderTexture(int width, int height, int antialiseLevel = 8)
    {
        // The 24 is the depth-buffer bit count.
        RenderTexture renderTexture = new RenderTexture(width, height, 24);
        renderTexture.antiAliasing = antialiseLevel;

        return renderTexture;
    }

    public static Texture makeTexture(PEPart part)
    {
        Texture2D texture = new Texture2D(96, 96);
        RenderTexture rTex = generateRenderTexture(96, 96);
        texture.name = part.FileName;
        RenderTextureWorld.current.RenderToRenderTexture(part, null, rTex, null, 0.15f);
        // ReadPixels copies from the active RenderTexture, so rTex is made active for the read and
        // the previous target is restored afterwards.
        RenderTexture saveActive = RenderTexture.active;
        RenderTexture.active = rTex;
        texture.ReadPixels(new Rect(0, 0, rTex.width, rTex.height), 0, 0);
        texture.Apply();

        RenderTexture.active = saveActive;
        rTex.Release();

        return texture;
    }
}
