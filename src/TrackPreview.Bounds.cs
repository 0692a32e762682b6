using UnityEngine;

/// <summary>
/// Bounds of the preview's sampled centreline as the tracking camera sees it, used by
/// BuildPreview to aim and frame the fixed (non-following) tracking camera. The samples are kept
/// in local space, so each one is taken to world space first.
/// </summary>
public partial class TrackPreview
{
    /*****************************************************************************/
    /// <summary>
    /// Box around the sampled centreline in the viewport space of the tracking camera (refTransform
    /// is that camera's transform: ComputeExtremities projects through m_trackingCamera when given
    /// one). With resetBounds the box starts empty, otherwise it grows the given one, taken as
    /// viewport points. With toWorld min, max and center are given back as the world positions the
    /// camera sees at those viewport points, otherwise as viewport points.
    /// </summary>
    private void    ComputeRelativeBounds   ( Transform refTransform, ref Vector3 min, ref Vector3 max, ref Vector3 center, bool resetBounds, bool toWorld )
    {
        if ( resetBounds )
        {
            min     = Vector3.one * Mathf.Infinity;
            max     = Vector3.one * Mathf.NegativeInfinity;
        }

        for ( int i = 0; i < m_sampledPositions.Count; ++ i )
        {
            ComputeExtremities ( transform.TransformPoint ( m_sampledPositions [ i ] ), ref min, ref max, refTransform );
        }

        center      = ( min + max ) * 0.5f;

        if ( toWorld )
        {
            min     = m_trackingCamera.ViewportToWorldPoint ( min );
            max     = m_trackingCamera.ViewportToWorldPoint ( max );
            center  = m_trackingCamera.ViewportToWorldPoint ( center );
        }
    } /* ComputeRelativeBounds () */

    /*****************************************************************************/
    /// <summary>
    /// Pixel box around the sampled centreline on the tracking camera, widened on each side by
    /// m_trackingCameraMargin of its size: its extent, and its origin (lower left corner) counted
    /// from the corner of the camera's pixel rect. The fitting loops grow the camera until the
    /// extent fits the rect, then move it until the origin sits a few pixels in. The landmark is
    /// the start line's position, counted the same way.
    /// </summary>
    private void    ComputeScreenBounds     ( ref Vector2 extent, ref Vector2 origin, ref Vector2 landmark )
    {
        Vector2                                 min             = Vector3.one * Mathf.Infinity;
        Vector2                                 max             = Vector3.one * Mathf.NegativeInfinity;

        for ( int i = 0; i < m_sampledPositions.Count; ++ i )
        {
            ComputeScreenExtremities ( transform.TransformPoint ( m_sampledPositions [ i ] ), ref min, ref max );
        }

        Vector2                                 margin          = ( max - min ) * m_trackingCameraMargin;
        Vector2                                 rectOrigin      = m_trackingCamera.pixelRect.position;

        extent      = max - min + margin * 2.0f;
        origin      = min - margin - rectOrigin;
        landmark    = ( Vector2 ) m_trackingCamera.WorldToScreenPoint ( m_bezier.GetPoint ( 0.0f ) ) - rectOrigin;
    } /* ComputeScreenBounds () */
}
