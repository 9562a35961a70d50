using UnityEngine;

/// <summary>
/// Scales by drawing the source into a RenderTexture on the GPU and reading it back; each public
/// method clears RenderTexture.active and destroys the render texture afterwards.
/// </summary>
public class TextureScaler {
	
	/// <summary>
	/// colors must hold width*height values; the result holds dwidth*dheight, e.g. 320x240 gives
	/// 76800.
	/// </summary>
	public static Color32[] scaleColor32(Color32[] colors, int width, int height, int dwidth, int dheight, FilterMode mode = FilterMode.Trilinear) {
		Texture2D src = new Texture2D(width, height, TextureFormat.ARGB32, true);
		src.SetPixels32(colors);
		src.Apply(true);
		
		Rect texR = new Rect(0, 0, dwidth, dheight);
		RenderTexture rtt = _gpu_scale(src, dwidth, dheight, mode);
		
		// Resize comes after _gpu_scale because src is the texture being drawn; ReadPixels then
		// copies from the still-active render target.
		src.Resize(dwidth, dheight);
		src.ReadPixels(texR, 0, 0, true);
		src.Apply(true);
		RenderTexture.active = null;
		Object.Destroy(rtt);

        Color32[] scaledColors = src.GetPixels32();
        Object.Destroy(src);
        return scaledColors;
	}
	
	//new created code for texture scale

    public static Texture2D scaled(Texture2D src, int width, int height, FilterMode mode = FilterMode.Trilinear)
    {
		// The caller owns the returned texture and must destroy it.
		Rect texR = new Rect(0, 0, width, height);
		RenderTexture rtt = _gpu_scale(src, width, height, mode);
		
		//Get rendered data back to a new texture
		Texture2D result = new Texture2D(width, height, TextureFormat.ARGB32, true);
		result.Resize(width, height);
		result.ReadPixels(texR, 0, 0, true);
		result.Apply(true);
		RenderTexture.active = null;
		Object.Destroy(rtt);
		return result;
    }
	
	public static void scale(Texture2D tex, int width, int height, FilterMode mode = FilterMode.Trilinear)
	{
		// Resizes and overwrites tex in place.
		Rect texR = new Rect(0,0,width,height);
		RenderTexture rtt = _gpu_scale(tex,width,height,mode);
		
		// Update new texture
		tex.Resize(width,height);
		tex.ReadPixels(texR, 0, 0, true);
		tex.Apply(true);	//Remove this if you hate us applying textures for you :)
		RenderTexture.active = null;
		Object.Destroy(rtt);
	}

    // Internal unility that renders the source texture into the RTT - the scaling method itself.
    static RenderTexture _gpu_scale(Texture2D src, int width, int height, FilterMode fmode)
    {
        //We need the source texture in VRAM because we render with it
        src.filterMode = fmode;
		src.Apply(true);

        // The third argument is the depth buffer bit count.
        RenderTexture rtt = new RenderTexture(width, height, 32);

        //Set the Render Tartxture as active
        Graphics.SetRenderTarget(rtt);

        //Setup 2D matrix - in "pixel" mode i.e. (0.0 to 1.0)
        GL.LoadPixelMatrix(0, 1, 1, 0);

        // clear it
        GL.Clear(true, true, new Color(0.0f, 0.0f, 0.0f, 0.0f));

        //then Draw a texture of the size of the RTT in pixel space 0,0 to 1,1
        Graphics.DrawTexture(new Rect(0, 0, 1, 1), src);
        // rtt is left as the active target so the caller can ReadPixels from it; the caller must
        // then reset RenderTexture.active and destroy rtt.
        return rtt;
    }
}
