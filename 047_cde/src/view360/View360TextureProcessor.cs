/*
 * Resizes a texture to the 2:1 shape used for 360 views within a size limit, and returns the
 * source unchanged when it already has that size. Otherwise it computes a UV scale and offset for
 * each axis and renders the source through renderMat into a render texture of the target size.
 */
using aux;
using UnityEngine;

namespace view360
{
	public class View360TextureProcessor : MonoBehaviour
	{
		[SerializeField] private Material renderMat;
		[SerializeField, Range( 0, 50 )] private float blendXFactor = 15f;
		[SerializeField, Range( 0, 50 )] private float blendYFactor = 15f;
		private const float VIEW_360_TEXTURE_ASPECT = 2f / 1f;

		public Texture ProcessTexture( Texture sourceTex, int maxWidth, int maxHeight ) {
			Vector2Int sourceSize = new Vector2Int( sourceTex.width, sourceTex.height );
			Vector2Int targetSize = GetTargetTextureSize( sourceSize, maxWidth, maxHeight );
			if ( sourceTex.width == targetSize.x && sourceTex.height == targetSize.y )
				return sourceTex;

			Vector4 UVs = GetUVs( sourceSize, targetSize );

			return Draw( sourceTex, targetSize, UVs );
		}

		private Vector2Int GetTargetTextureSize( Vector2Int sourceSize, int maxWidth, int maxHeight ) {
			int width = sourceSize.x;
			int height = sourceSize.y;
			int targetWidth = width;
			int targetHeight = height;
			float ratio = 1f * width / height;
			// The shorter side is grown to reach 2:1 rather than cropped, so 3000x1000 becomes
			// 3000x1500. A limit of 2048x2048 then brings it to 2048x1024.
			if ( !Mathf.Approximately( ratio, VIEW_360_TEXTURE_ASPECT ) ) {
				if ( ratio > VIEW_360_TEXTURE_ASPECT )
					targetHeight = System.Convert.ToInt32( targetWidth / VIEW_360_TEXTURE_ASPECT );
				else
					targetWidth = System.Convert.ToInt32( targetHeight * VIEW_360_TEXTURE_ASPECT );
			}

			if ( targetWidth > maxWidth ) {
				// Convert.ToInt32 rounds to the nearest integer, and halves round to even.
				targetWidth = maxWidth;
				targetHeight = System.Convert.ToInt32( targetWidth / VIEW_360_TEXTURE_ASPECT );
			}

			if ( targetHeight > maxHeight ) {
				targetHeight = maxHeight;
				targetWidth = System.Convert.ToInt32( VIEW_360_TEXTURE_ASPECT * targetHeight );
			}

			return new Vector2Int( targetWidth, targetHeight );
		}


		private Vector4 GetUVs( Vector2Int sourceSize, Vector2Int targetSize ) {
			float factorByX = 1f * sourceSize.x / targetSize.x;
			float factorByY = 1f * sourceSize.y / targetSize.y;
			// For 3000x1000 into 2048x1024 the factors are about 1.46 and 0.98, so
			// sizeInFactorXScale is 1.5 and sizeInFactorYScale is 1. The offsets are 0 and -0.25,
			// giving (1, 1.5, 0, -0.25) with the y scale placed first.
			float maxFactor = Mathf.Min( factorByX, factorByY );

			float sizeInFactorXScale = factorByX / maxFactor;
			float sizeInFactorYScale = factorByY / maxFactor;

			float tx = ( 1 - sizeInFactorYScale ) / 2;
			float ty = ( 1 - sizeInFactorXScale ) / 2;


			return new Vector4( sizeInFactorYScale, sizeInFactorXScale, tx, ty );
		}

		private RenderTexture Draw( Texture sourceTex, Vector2Int targetSize, Vector4 UVs ) {
			// The previously active render texture is restored after drawing, so other rendering
			// keeps its target.
			RenderTexture savedRT = RenderTexture.active;
			// Clamp makes UVs outside 0 to 1, such as the -0.25 to 1.25 range above, repeat the
			// edge pixels instead of wrapping around.
			sourceTex.wrapMode = TextureWrapMode.Clamp;
			RenderTexture outTexture = TextureHelper.GetRenderTexture( nameof( View360TextureProcessor ), true, targetSize.x, targetSize.y );
			renderMat.SetTexture( "_MainTex", sourceTex );
			renderMat.SetVector( "_MainTex_ST", UVs );
			// Each blend value is the serialized factor divided by the cube of that axis's scale,
			// for example 15 / 1.5^3 ≈ 4.44.
			renderMat.SetFloat( "_BlendX", blendXFactor / ( UVs.x * UVs.x * UVs.x ) );
			renderMat.SetFloat( "_BlendY", blendYFactor / ( UVs.y * UVs.y * UVs.y ) );

			RenderTexture.active = outTexture;
			GL.PushMatrix();
			GL.LoadOrtho();
			GL.invertCulling = true;
			renderMat.SetPass( 0 );
			GL.Begin( GL.QUADS );
			{
				GL.MultiTexCoord2( 0, 0, 0 );
				GL.Vertex3( 0, 0, 0 );

				GL.MultiTexCoord2( 0, 1, 0 );
				GL.Vertex3( 1, 0, 0 );

				GL.MultiTexCoord2( 0, 1, 1 );
				GL.Vertex3( 1, 1, 1 );

				GL.MultiTexCoord2( 0, 0, 1 );
				GL.Vertex3( 0, 1, 0 );
			}
			GL.End();
			GL.invertCulling = false;
			GL.PopMatrix();

			RenderTexture.active = savedRT;

			return outTexture;
		}
	}
}
