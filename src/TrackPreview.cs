/*
 * Builds a thin tube mesh that previews a race track, places a finish line and one marker per
 * racer on it, and steers a camera that renders the preview. BuildPreview must run before any
 * marker calls, since it loads the Bezier with the centered, scaled preview points. It then
 * samples the curve at a fixed distance and, in fixed-camera mode, sizes and shifts the
 * orthographic camera. Last it fills the mesh from buffers taken from a static pool.
 * RegisterTrackingObject spawns a marker keyed by the source object's instance ID,
 * UpdateTrackingObject moves it along the curve by ratio and, for the player owner, drives the
 * follow camera and shader distance, and UnregisterTrackingObject destroys it. m_scaleRatio, set
 * during the build, scales the markers and the finish line.
 */
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof (QuadraticBezier))]
public partial class TrackPreview : MonoBehaviour
{
    /// <summary>
    /// One entry per registered marker. TrackingId is the instance ID of the game object passed in,
    /// not of the spawned marker, so callers look markers up by their own objects.
    /// </summary>
    private            struct STrackingData
    {
        public GameObject             TrackingObject { get; set; }
        public int                    TrackingId     { get; set; }
        public ETrackingObjectType    ObjectType     { get; set; }
        public MeshRenderer           Renderer       { get; set; }
    }

    /// <summary>
    /// Chooses which prefab a marker uses. PlayerOwner also makes UpdateTrackingObject drive the
    /// follow camera and the _RefTrackDistance shader value.
    /// </summary>
    public enum ETrackingObjectType : int
    {
        PlayerOwner = 0,
        OtherPlayer,
        AI
    }

    /*****************************************************************************/
    [SerializeField ] [Tooltip ( "Prefab used to represent the start line" )             ]
    private GameObject              m_finishLinePrefab   = null;

    [Header ( "Rotation" )]
    [SerializeField ] [Tooltip ( "Do we auto-totate to always follow the tracking object's direction?" )  ]
    private bool                    m_autoRotate         = false;

    [Header ( "Ship tracking" )]
    [SerializeField ] [Tooltip ( "Prefab used to represent the current player on the minimap" )          ]
    private GameObject              m_playerOwnerPrefab  = null;
    [SerializeField ] [Tooltip ( "Prefab used to represent the opponent players on the minimap" )        ]
    private GameObject              m_otherPlayerPrefab  = null;
    [SerializeField ] [Tooltip ( "Prefab used to represent the opponent AIs on the minimap")             ]
    private GameObject              m_aiPrefab           = null;
    [SerializeField ] [Tooltip ( "Camera used to show the preview" )                                     ]
    private Camera                  m_trackingCamera     = null;

    [Header ( "Rendering" )]
    [SerializeField ] [Tooltip ( "Texture used to render the preview" )                                  ]
    private RenderTexture           m_targetTexture      = null;

    /* Runtime components */
    private Bezier                  m_bezier             = null;

    /// <summary>
    /// Sets how many sections the tube gets: numPoints = TrackLength / this value, truncated, so a
    /// 1000-unit track at 10 gives 100 segments and 101 sections.
    /// </summary>
    [Header ( "Mesh generation" )]
    [SerializeField ] [Range ( 1.0f  , 100.0f ) ] [Tooltip ( "Distance used to sample the Bezier for preview - keep it high for lower memory footprint" )]
    private float                   m_samplingDistance   = 10f;
    /// <summary>
    /// Each ring gets numFaces + 1 vertices, so the default 4 gives 5 per ring. The extra vertex
    /// repeats the first position so the V texture coordinate can run from 0 to 1.
    /// </summary>
    [SerializeField ] [Range ( 4     , 100    ) ] [Tooltip ( "Number of faces around the cylinder generated as the preview mesh" )                       ]
    private int                     m_meshNumFaces       = 4;
    [SerializeField ] [Range ( 0.0f  , 1.0f   ) ] [Tooltip ( "Radius of the cylinder generated as the preview mesh" )                                         ]
    private float                   m_meshRadius         = 0.01f;
    /// <summary>
    /// Multiplies the centered preview points, the finish line scale and the track length and
    /// distance sent to the shader, so all of them share one unit.
    /// </summary>
    [SerializeField ] [Range ( 0.0f  , 1.0f   ) ] [Tooltip ( "Scale of the overall preview mesh - relative to the original track size" )                     ]
    private float                   m_previewScale       = 0.01f;

    /// <summary>
    /// The mesh and the three arrays below are kept between builds and reused while their lengths
    /// stay the same. When a length changes, the old array goes back to the static pool.
    /// </summary>
    private Mesh                    m_mesh               = null;
    private Vector3 []              m_vertices           = null;
    private int []                  m_triangles          = null;
    private Vector2 []              m_uv                 = null;

    /// <summary>
    /// Positions in this transform's local space, one per section. They are refilled on every
    /// build.
    /// </summary>
    private List < Vector3 >        m_sampledPositions   = new List < Vector3 > ( 40 );

    private MeshRenderer            m_renderer           = null;

    [SerializeField ] [Range ( 0.0f  , 1440.0f)]  [Tooltip ( "Speed for auto-rotation" )                                                                    ]
    private float                   m_rotationSpeed      = 90.0f;

    /// <summary>
    /// Track length in preview units, which is metadata length × m_previewScale. It is pushed to
    /// the _TrackLength shader property.
    /// </summary>
    private float                   m_trackLength        = 1000.0f;

    /// <summary>
    /// Searched linearly by TrackingId in the register, update and unregister methods.
    /// </summary>
    private List < STrackingData >  m_trackingObjects    = new List < STrackingData > ( 10 );

    /* Tracking camera settings */
    [SerializeField ] [Tooltip ( "Camera offset" )                                                          ]
    private Vector3                 m_trackingCameraOffset                = Vector3.zero;
    [SerializeField ] [Tooltip ( "Should the camera follow the current player or is it fixed?" )            ]
    private bool                    m_trackingCameraFollow                = true;
    [SerializeField ] [Tooltip ( "Camera follow lerp factor" )                                              ]
    private float                   m_trackingCameraFollowSmoothness      = 2.0f;
    [SerializeField ] [Tooltip ( "Max rotation allowed for camera follow" )                                 ]
    private float                   m_trackingCameraFollowRotationThreshold = 0.25f;
    [SerializeField ] [Tooltip ( "Camera margin to place the previe won screen" )                           ]
    private float                   m_trackingCameraMargin                  = 0.1f;

    /// <summary>
    /// Last camera position minus player marker position. It is reused as the offset while the
    /// marker points too steeply for a usable horizontal direction.
    /// </summary>
    private Vector3                 m_currentTrackingCameraOffset         = Vector3.zero;

    /* HUD preview settings */
    [SerializeField ] [Tooltip ( "Preview scale on the HUD" )                                               ]
    private float                   m_hudScale               = 1.0f;
    public  float                   HUDScale { get { return m_hudScale; } }

    /// <summary>
    /// Stays 1 unless a fixed-camera build sets it to orthographicSize ×
    /// m_orthogonalMeshScaleRatio. It scales markers at registration and the finish line.
    /// </summary>
    private float                   m_scaleRatio             = 1.0f;

    private GameObject              m_finishLine             = null;

    [SerializeField ] [Range ( 0.0f  , 5.0f )] [Tooltip ( "Ratio to use to adjust track radius / tracking meshes scale according to camera orthognal size" ) ]
    private float                   m_orthogonalMeshScaleRatio = 1.0f;

    /// <summary>
    /// Static, so every TrackPreview instance shares the same pool of vertex, index and UV arrays.
    /// </summary>
    private static GeometryDataPool m_geometryDataPool       = new GeometryDataPool ();

    /*****************************************************************************/
    public  RenderTexture   TargetTexture               { get { return m_targetTexture;                     } }

    /* Start of MonoBehaviour implementation */

    void Start ()
    {
        // The field is typed Bezier but is filled with the QuadraticBezier that RequireComponent
        // guarantees. BuildPreview repeats these lookups in case it runs before Start.
        m_bezier   = GetComponent < QuadraticBezier > ();
        m_renderer = GetComponent < MeshRenderer >    ();
    } /* Start () */

    void Update ()
    {
        if ( m_autoRotate )
        {
            // Turns at m_rotationSpeed degrees per second around the object's own up axis.
            // BuildPreview resets this rotation before sampling.
            transform.Rotate ( Vector3.up, m_rotationSpeed * Time.deltaTime );
        }
    } /* Update () */

    /* End of MonoBehaviour implementation */

    /*****************************************************************************/
    public  void    BuildPreview  ( TrackMetadata   metadata )
    {
        // Without preview points nothing changes, and any earlier mesh, finish line and markers
        // stay as they were.
        if ( metadata.PreviewPoints == null )
        {
            return;
        }

        if (m_bezier == null )
        {
            m_bezier    = GetComponent < QuadraticBezier > ();
        }

        if ( m_renderer == null )
        {
            m_renderer  = GetComponent < MeshRenderer > ();
        }

        /* Put the preview mesh back into original rotation */
        transform.rotation = Quaternion.identity;

        // Replaces any previous curve and closes it into a loop. The preview points are centered
        // on this transform and scaled before the Bezier sees them.
        m_bezier.ClearPoints ();
        m_bezier.Loop = true;
        m_bezier.SetPreviewData ( CenterAndScalePreview ( metadata.PreviewPoints ), metadata.PreviewNormals ); 
        
        // Integer truncation drops any remainder: 1005 / 10 gives 100. If the length is below the
        // sampling distance, numPoints is 0 and the loop runs once. Then 0f/0 is NaN and Mathf.Min
        // returns 1 for it, so there is a single sample and the mesh step below is skipped.
        int                                  numPoints              = ( int ) (metadata.TrackLength / m_samplingDistance );

        m_sampledPositions.Clear ();
        List < Vector3 >                     sampledDirections      = new List < Vector3 > ( 40 );
        List < Vector3 >                     sampledNormals         = new List < Vector3 > ( 40 );

        // The inclusive bound yields numPoints + 1 samples, covering ratios from 0 to 1.
        for ( int i = 0; i <= numPoints; ++ i )
        {
            float                                ratio                  = Mathf.Min ( ( float ) i / numPoints, 1.0f );

            // Samples are converted into local space because mesh vertices are local to this
            // transform. This is why the rotation was reset first.
            m_sampledPositions.Add ( transform.InverseTransformPoint ( m_bezier.GetPoint     ( ratio ) ) );
            sampledDirections.Add  ( transform.InverseTransformDirection ( m_bezier.GetDirection ( ratio ) ) );
            sampledNormals.Add     ( transform.InverseTransformDirection ( m_bezier.GetNormal    ( ratio ) ) );
        }

        // Stays at the configured radius in follow mode. Fixed mode scales it by m_scaleRatio
        // further down.
        float                                meshRadius             = m_meshRadius;

        /* Adjut the camera - only if not following the current player */
        if ( !m_trackingCameraFollow )
        {
            Vector3                             startPosition       = m_bezier.GetPoint     ( 0.0f );
            Vector3                             startDirection      = m_bezier.GetDirection ( 0.0f );
            Vector3                             startUp             = m_bezier.GetNormal    ( 0.0f );

            Vector3                             screenMin           = Vector3.zero;
            Vector3                             screenMax           = Vector3.zero;
            Vector3                             screenCenter        = Vector3.zero;

            ComputeRelativeBounds ( m_trackingCamera.transform, ref screenMin, ref screenMax, ref screenCenter, true, true );
            
            screenCenter                                = ( screenMax + screenCenter ) * 0.5f;

            // In fixed mode the offset maps y along the start normal, z along the start direction
            // and x along cross(up, direction). Follow mode maps x and z differently, onto forward
            // and its cross product.
            m_trackingCamera.transform.position         = screenCenter  + ( startUp       * m_trackingCameraOffset.y ) 
                                                                        + ( startDirection * m_trackingCameraOffset.z ) 
                                                                        + ( Vector3.Cross ( startUp, startDirection ) * m_trackingCameraOffset.x );
            m_trackingCamera.transform.LookAt           ( screenCenter, startDirection );
            // Starts tiny so the loop below grows the size only until the preview fits.
            m_trackingCamera.orthographicSize           = 0.1f;

            /* First make sure we can fit everything in that weird screen rectangle */
            Vector2 screenExtent    = Vector2.zero;
            Vector2 screenOrigin    = Vector2.zero;
            Vector2 fullScreenLandmark = Vector2.zero;

            ComputeScreenBounds ( ref screenExtent, ref screenOrigin, ref fullScreenLandmark );
            // Grows the size in steps of 0.1 until the measured extent fits the camera's pixel
            // width and height. The 1.1 factor then adds a 10% margin, so a fit at 2.3 ends at
            // 2.53.
            while ( ( screenExtent.x > m_trackingCamera.pixelWidth ) || ( screenExtent.y > m_trackingCamera.pixelHeight ) )
            {
                m_trackingCamera.orthographicSize += 0.1f;
                ComputeScreenBounds ( ref screenExtent, ref screenOrigin, ref fullScreenLandmark );
            }

            m_trackingCamera.orthographicSize *= 1.1f;

            screenExtent    = Vector3.zero;
            screenOrigin    = Vector3.zero;
            fullScreenLandmark = Vector3.zero;

            ComputeScreenBounds ( ref screenExtent, ref screenOrigin, ref fullScreenLandmark );

            // Steps the camera sideways in 0.1 units until the left edge of the screen bounds
            // crosses 10 pixels. The else branch steps back one increment after overshooting.
            if ( screenOrigin.x < 10.0f )
            {
                while ( screenOrigin.x < 10.0f )
                {
                    m_trackingCamera.transform.Translate ( Vector3.left * 0.1f, Space.Self );

                    ComputeScreenBounds ( ref screenExtent, ref screenOrigin, ref fullScreenLandmark );
                }
            }
            else
            {
                while ( screenOrigin.x > 10.0f )
                {
                    m_trackingCamera.transform.Translate ( -Vector3.left * 0.1f, Space.Self );

                    ComputeScreenBounds ( ref screenExtent, ref screenOrigin, ref fullScreenLandmark );
                }

                m_trackingCamera.transform.Translate ( Vector3.left * 0.1f, Space.Self );
            }

            // Same approach vertically, translating in the camera's own space. Moving the camera
            // down shifts the image up, until the bottom bound crosses 10 pixels.
            if ( screenOrigin.y < 10.0f )
            {
                while ( screenOrigin.y < 10.0f )
                {
                    m_trackingCamera.transform.Translate ( -Vector3.up * 0.1f, Space.Self );

                    ComputeScreenBounds ( ref screenExtent, ref screenOrigin, ref fullScreenLandmark );
                }
            }
            else
            {
                while ( screenOrigin.y > 10.0f )
                {
                    m_trackingCamera.transform.Translate ( Vector3.up * 0.1f, Space.Self );

                    ComputeScreenBounds ( ref screenExtent, ref screenOrigin, ref fullScreenLandmark );
                }

                m_trackingCamera.transform.Translate ( -Vector3.up * 0.1f, Space.Self );
            }

            float       cameraDistanceToTrack   = Vector3.Distance ( m_trackingCamera.transform.position, m_renderer.bounds.center ); 

            /* Calculate ratio for tracking objects */
            m_scaleRatio    = m_trackingCamera.orthographicSize * m_orthogonalMeshScaleRatio;

            /* Apply to track radius */
            meshRadius      = m_meshRadius * m_scaleRatio;
        } /* If not following the player */

        /****************** Preview mesh computation ********************/
        if ( m_sampledPositions.Count > 1 )
        {
            // Created once and then cleared and refilled on later builds.
            if ( m_mesh == null )
            {
                m_mesh          = new Mesh ();
                m_mesh.name     = "TrackPreview";
            }

            MeshFilter                          meshFilter  = GetComponent < MeshFilter > ();
            // With no MeshFilter on this object, no geometry is generated.
            if ( meshFilter != null )
            {
                // Clearing first and assigning vertices before triangles keeps triangle indices
                // from referring past the vertex count while the sizes change between builds.
                m_mesh.Clear ();
                ComputeVertices  ( ref m_vertices , m_sampledPositions, sampledDirections, sampledNormals, m_meshNumFaces, meshRadius );
                m_mesh.vertices = m_vertices;

                ComputeTriangles ( ref m_triangles, m_sampledPositions,   m_meshNumFaces );
                m_mesh.triangles = m_triangles;

                ComputeUV        ( ref m_uv       , m_sampledPositions,   m_meshNumFaces );
                m_mesh.uv       = m_uv;

                // Needed because vertices were replaced, so culling uses the new extent.
                m_mesh.RecalculateBounds ();

                meshFilter.mesh = m_mesh;
            }
        }

        /* Place the finish line */
        if ( m_finishLinePrefab != null )
        {
            // The line of the track shown before goes.
            Destroy ( m_finishLine );
            // The finish line is parented here and set at ratio 0, facing the curve direction with
            // the Bezier normal as up. It shares this object's layer.
            GameObject                          finishLine              = Instantiate ( m_finishLinePrefab );
            m_finishLine                        = finishLine;
            
            finishLine.transform.parent         = this.transform;
            finishLine.transform.position       = m_bezier.GetPoint     ( 0.0f );
            finishLine.transform.LookAt         ( finishLine.transform.position + m_bezier.GetDirection ( 0.0f ), m_bezier.GetNormal ( 0.0f ) );
            finishLine.gameObject.layer         = this.gameObject.layer;
            // Multiplies the prefab's own scale: 0.01 × 2.53 makes it 0.0253 of its original size
            // in fixed mode.
            finishLine.transform.localScale    *= ( m_previewScale * m_scaleRatio );
        }

        /* Set track length for trail shader */
        m_trackLength   = metadata.TrackLength * m_previewScale;
        // The shader value is set only when the material declares it, so other materials still
        // work.
        if ( m_renderer.material.HasProperty ( "_TrackLength" ) )
        {
            m_renderer.material.SetFloat ( "_TrackLength", m_trackLength );
        }
    } /* BuildPreview () */

    /*****************************************************************************/
    public  void    RegisterTrackingObject      ( GameObject                trackingObject, 
                                                  ETrackingObjectType       type )
    {
        // Registering the same object again does nothing, even with a different type.
        int                                  trackingId         = trackingObject.GetInstanceID ();
        bool                                 found              = false;
        for ( int i = 0; i < m_trackingObjects.Count; ++ i )
        {
            if ( m_trackingObjects [ i ].TrackingId == trackingId )
            {
                found   = true;
                break;
            }
        }

        if ( !found )
        {
            // Defaults to the player owner prefab for any value the switch does not list.
            GameObject                          prefab              = m_playerOwnerPrefab;
            switch ( type )
            {
            case ETrackingObjectType.PlayerOwner:
                prefab              = m_playerOwnerPrefab;
                break;
            case ETrackingObjectType.OtherPlayer:
                prefab              = m_otherPlayerPrefab;
                break;
            case ETrackingObjectType.AI:
                prefab              = m_aiPrefab;
                break;
            }

            // The marker starts at ratio 0 and uses the m_scaleRatio in effect at registration
            // time.
            GameObject                                      instance            = Instantiate ( prefab );
            instance.transform.parent                       = this.transform;
            instance.transform.position                     = m_bezier.GetPoint     ( 0.0f );
            instance.transform.LookAt                       ( instance.transform.position + m_bezier.GetDirection ( 0.0f ), m_bezier.GetNormal ( 0.0f ) );
            instance.transform.localScale                  *= m_scaleRatio;
            instance.gameObject.layer                       = this.gameObject.layer;

            /* Check if that's the player and if we should tracking It */
            if ( ( m_trackingCamera != null )
            &&   ( type == ETrackingObjectType.PlayerOwner )
            &&   ( m_trackingCameraFollow == true ) )
            {
                // Snaps the follow camera to its place at once, using follow-mode axes. x runs
                // along the flattened forward, y along world up and z along cross(forward, up).
                Vector3   projectDirection = Vector3.ProjectOnPlane ( instance.transform.forward, Vector3.up );
                m_trackingCamera.transform.position     = instance.transform.position + ( projectDirection.normalized * m_trackingCameraOffset.x )
                                                                                      + ( Vector3.up                   * m_trackingCameraOffset.y )
                                                                                      + ( Vector3.Cross ( projectDirection, Vector3.up ).normalized * m_trackingCameraOffset.z );
                m_trackingCamera.transform.LookAt       ( instance.transform );
            }

            // UpdateTrackingObject reads this renderer's material, so the marker prefab needs a
            // MeshRenderer on its root object.
            m_trackingObjects.Add ( new STrackingData ()
                                    {
                                        TrackingObject      = instance,
                                        TrackingId          = trackingId,
                                        ObjectType          = type,
                                        Renderer            = instance.GetComponent < MeshRenderer > ()
                                    } );
        }
    } /* RegisterTrackingObject () */

    /*****************************************************************************/
    public  void    UnregisterTrackingObject    ( GameObject                trackingObject )
    {
        // An unknown object matches no entry and nothing happens.
        int                                  trackingId         = trackingObject.GetInstanceID ();

        for ( int i = 0; i < m_trackingObjects.Count; ++ i )
        {
            STrackingData                       trackingData        = m_trackingObjects [ i ];

            if ( trackingData.TrackingId == trackingId )
            {
                Destroy ( trackingData.TrackingObject );
                // Remove finds the entry by struct field equality, which matches the copy just
                // read.
                m_trackingObjects.Remove ( trackingData );
                break;
            }
        }
    } /* UnregisterTrackingObject () */

    /*****************************************************************************/
    public  void    UpdateTrackingObject        ( GameObject                trackingObject, 
                                                  float                     t,
                                                  float                     trackDistance, 
                                                  int                       rank )
    {
        // t is the Bezier ratio from 0 to 1 used for placement. trackDistance is in track units
        // and is scaled to preview units for the shader. rank is sent as a float.
        int                                 trackingId      = trackingObject.GetInstanceID ();

        for ( int i = 0; i < m_trackingObjects.Count; ++ i )
        {
            STrackingData                       trackingData    = m_trackingObjects [ i ];

            if ( trackingData.TrackingId == trackingId )
            {
                /* Update transform */
                trackingData.TrackingObject.transform.position  = m_bezier.GetPoint     ( t );
                // Faces along the curve with the Bezier normal as up, so the marker banks with the
                // track.
                trackingData.TrackingObject.transform.LookAt    ( trackingData.TrackingObject.transform.position + m_bezier.GetDirection ( t ), m_bezier.GetNormal ( t ) );

                /* Update rank */
                if ( trackingData.Renderer.material.HasProperty ( "_ElementRank" ) )
                {
                    trackingData.Renderer.material.SetFloat ( "_ElementRank", rank );
                }

                /* If tracking the player, also update the tracking camera */
                if ( ( m_trackingCamera != null )
                &&   ( trackingData.ObjectType == ETrackingObjectType.PlayerOwner ) )
                {
                    if ( m_trackingCameraFollow == true )
                    {
                        Vector3                     newPosition     = Vector3.zero;

                        // Project the direction on the plane
                        Vector3 projectDirection = Vector3.ProjectOnPlane(trackingData.TrackingObject.transform.forward, Vector3.up);
                        // Example: forward (0.3, 0.95, 0) flattens to (0.3, 0, 0) with squared
                        // length 0.09, below 0.25. The camera then keeps its previous offset
                        // rather than normalizing a near-zero vector.
                        if (projectDirection.sqrMagnitude > m_trackingCameraFollowRotationThreshold)
                        {
                            newPosition     = trackingData.TrackingObject.transform.position    + ( projectDirection.normalized * m_trackingCameraOffset.x )
                                                                                                + ( Vector3.up                   * m_trackingCameraOffset.y )
                                                                                                + ( Vector3.Cross ( projectDirection, Vector3.up ).normalized * m_trackingCameraOffset.z );
                        }
                        else
                        {
                            newPosition     = trackingData.TrackingObject.transform.position + m_currentTrackingCameraOffset;
                        }

                        // Each frame moves a fraction of the gap: 2 × 0.016 s covers 3.2%. Lerp
                        // clamps the factor at 1, so a long frame snaps the camera to place.
                        m_trackingCamera.transform.position = Vector3.Lerp ( m_trackingCamera.transform.position, newPosition, m_trackingCameraFollowSmoothness * Time.deltaTime );
                        m_trackingCamera.transform.LookAt   ( trackingData.TrackingObject.transform.position, Vector3.up );
                        // Stored after the move so the steep-angle branch keeps the offset the
                        // camera actually reached.
                        m_currentTrackingCameraOffset               = m_trackingCamera.transform.position - trackingData.TrackingObject.transform.position;
                    }

                    /* Update distance on track */
                    if ( m_renderer.material.HasProperty ( "_RefTrackDistance" ) )
                    {
                        // Scaled by m_previewScale so it shares units with the _TrackLength value
                        // set at build time.
                        m_renderer.material.SetFloat    ( "_RefTrackDistance", trackDistance * m_previewScale );
                    }
                }
                break;
            }
        }
    } /* UpdateTrackingObject () */

    /*****************************************************************************/
    private void    ComputeScreenExtremities ( Vector3 worldPoint, ref Vector2 screenMin, ref Vector2 screenMax )
    {
        /* Project onto 2D screen space */
        Vector2                              projectedPoint  = m_trackingCamera.WorldToScreenPoint ( worldPoint );

        // The screen point's depth is dropped by the Vector2 conversion. Callers must seed min and
        // max so that Min and Max can widen them.
        screenMin   = Vector3.Min ( projectedPoint, screenMin );
        screenMax   = Vector3.Max ( projectedPoint, screenMax );
    } /* ComputeScreenExtremities () */

    /*****************************************************************************/
    private void    ComputeExtremities      ( Vector3 worldPoint, ref Vector3 min, ref Vector3 max, Transform refTransform = null )
    {
        // A non-null refTransform only switches to viewport coordinates (0 to 1 across the view)
        // of m_trackingCamera; its own value is not used otherwise.
        Vector3                                 projectedPoint  = refTransform ? m_trackingCamera.WorldToViewportPoint ( worldPoint ) : worldPoint;

        min     = Vector3.Min ( projectedPoint, min );
        max     = Vector3.Max ( projectedPoint, max );
    } /* ComputeExtremities () */

    /*****************************************************************************/
    private Vector3 [] CenterAndScalePreview  ( Vector3 [] previewPoints )
    {
        // Works on a clone, so the metadata's array is left unchanged.
        Vector3 []                          centeredPoints  = previewPoints.Clone () as Vector3 [];
        Vector3                             center          = Vector3.zero;

        /* Compute center */
        for ( int i = 0; i < previewPoints.Length; ++ i )
        {
            center          += previewPoints [ i ];
        }
        // An empty array divides by zero and gives a NaN center, but then no points are shifted
        // and an empty array is returned.
        center              /= previewPoints.Length;

        /* Do the trick */
        for ( int i = 0; i < previewPoints.Length; ++ i )
        {
            // Points (0,0,0) and (10,0,0) give center (5,0,0). With this object at the origin and
            // scale 0.01 they become (-0.05,0,0) and (0.05,0,0). The position is added before
            // scaling, so it is scaled too.
            centeredPoints [ i ]    = ( previewPoints [ i ] + transform.position - center ) * m_previewScale;
        }

        return centeredPoints;
    } /* CenterAndScalePreview () */

    /*****************************************************************************/
    private void    ComputeVertices  ( ref Vector3 [] vertices, List < Vector3 > sampledPositions, List < Vector3 > sampledDirections, List < Vector3 > sampledNormals, int numFaces, float radius )
    {
        int                                 numSectionVertices  = numFaces + 1;
        int                                 numSampledPositions = sampledPositions.Count;
        // 101 sections × 5 ring vertices = 505 vertices, laid out ring after ring.
        int                                 numVertices         = numSampledPositions * numSectionVertices;
        float                               angleIncrement      = 2.0f * Mathf.PI / numFaces;

        // Zero samples leave the buffer null for the mesh.
        if ( numVertices == 0 )
        {
            vertices    = null;
            return;
        }

        if ( ( vertices == null ) || ( vertices.Length != numVertices ) )
        {
            m_geometryDataPool.FreeVertexBuffer ( vertices );
            vertices    = m_geometryDataPool.GetVertexBuffer ( numVertices );
        }

        for ( int sectionIndex = 0, vertexIndex = 0; sectionIndex < numSampledPositions; ++ sectionIndex, vertexIndex += numSectionVertices )
        {
            /* For each vertex of the current section */
            Vector3                         position    = sampledPositions [ sectionIndex ];
            Vector3                         direction   = sampledDirections [ sectionIndex ];

            // Perpendicular to both the normal and the direction, so each ring starts at the same
            // side of the tube in every section.
            Vector3                         up          = Vector3.Cross ( sampledNormals [ sectionIndex ], direction ).normalized;

            /* Compute point onto circle */
            Quaternion                      pointRot    = Quaternion.AngleAxis ( angleIncrement * Mathf.Rad2Deg, direction );

            /* Create vertex */
            vertices [ vertexIndex ]    = position + up * radius;
    
            /* Create the extremities */
            for ( int f = 1; f < numSectionVertices; ++ f )
            {
                // Each vertex is the previous one rotated about the section center. After numFaces
                // steps the last vertex lands back on the first, closing the seam.
                vertices [ vertexIndex + f ]    = position + pointRot * ( vertices [ vertexIndex + f - 1 ] - position );
            }
        }
    }

    /*****************************************************************************/
    private void    ComputeTriangles ( ref int [] triangles, List < Vector3 > sampledPositions, int numFaces )
    {
        int                                 numSectionVertices  = numFaces + 1;
        int                                 numSampledPositions = sampledPositions.Count;
        int                                 numVertices         = numSampledPositions * numSectionVertices;
        int                                 numTriangles        = ( numVertices - numSectionVertices ) * numSectionVertices * 6;

        if ( numVertices == 0 )
        {
            triangles    = null;
            return;
        }

        if ( ( triangles == null ) || ( triangles.Length != numTriangles ) )
        {
            m_geometryDataPool.FreeIndexBuffer ( triangles );
            triangles    = m_geometryDataPool.GetIndexBuffer ( numTriangles );
        }

        // Starts at the second ring and joins each ring to the one before it with
        // numSectionVertices quads of 6 indices each. e advances 6 × numSectionVertices per ring.
        for ( int i = numSectionVertices, e = 0; i < numVertices; i += numSectionVertices )
        {
            /* For each quad of the current cylinder section */
            for ( int j = 0, v = i; j < numSectionVertices * 2 * 3; j += 6, ++ v )
            {
                /* Create first triangle */
                triangles [ e + j + 0 ] = v - numSectionVertices;
                // Wraps within the current ring: with 5 vertices and i = 5, v runs 5 to 9 and this
                // gives 6, 7, 8, 9, 5.
                triangles [ e + j + 1 ] = i + ( v + 1 ) % numSectionVertices;
                triangles [ e + j + 2 ] = v;

                /* Create second triangle */
                triangles [ e + j + 3 ] = triangles [ e + j + 0 ];
                // The second triangle uses the same wrapped neighbour on the previous ring, which
                // together with the first triangle completes the quad.
                triangles [ e + j + 4 ] = triangles [ e + j + 1 ] - numSectionVertices;
                triangles [ e + j + 5 ] = triangles [ e + j + 1 ];
            }
            e += numSectionVertices * 6;
        }
    } /* ComputeTriangles () */

    /*****************************************************************************/
    private void    ComputeUV        ( ref Vector2 [] uv, List < Vector3 > sampledPositions, int numFaces )
    {
        int                                 numSectionVertices  = numFaces + 1;
        int                                 numSampledPositions = sampledPositions.Count;
        int                                 numVertices         = numSampledPositions * numSectionVertices;
        float                               distance            = 0.0f;
        // V steps so that each ring runs from 0 to 1: 4 faces gives 0, 0.25, 0.5, 0.75, 1.
        float                               verticalSize        = 1.0f / numFaces;

        if ( numVertices == 0 )
        {
            uv    = null;
            return;
        }

        if ( ( uv == null ) || ( uv.Length != numVertices ) )
        {
            m_geometryDataPool.FreeUVBuffer ( uv );
            uv    = m_geometryDataPool.GetUVBuffer ( numVertices );
        }

        for ( int i = 0; i < numVertices; i += numSectionVertices )
        {
            /* For each quad of the current cilinder section */
            if ( i > 0 )
            {
                // U is the cumulative local-space length along the sampled path, not normalized,
                // so texture repeats follow distance. i / numSectionVertices is the section index.
                distance        += Vector3.Distance ( sampledPositions [ i / numSectionVertices ], sampledPositions [ i / numSectionVertices - 1 ] );
            }

            for ( int f = 0; f < numSectionVertices; ++ f )
            {
                uv [ i + f ].x  = distance;
                uv [ i + f ].y  = f * verticalSize;
            }
        }
    } /* ComputeUV () */
}
