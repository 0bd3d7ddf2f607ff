/*
 * Draws a marker on the nearest map-zone surface that the local player is moving toward within 20
 * units, and fades it out once no such surface is ahead. DoSetup builds the marker sprite and adds
 * this component to the HUD prefab, so HUDs created from that prefab carry one. Every FixedUpdate
 * then casts capsules along the body's velocity, places the shared marker at the hit and recolors
 * it. The sprite, marker object and renderer are static, created once and reused by every
 * instance, while the fade alpha belongs to each instance.
 */
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace QolElements
{
    internal class OOBIndicator : MonoBehaviour
    {
        private static Sprite sprite;
        private static GameObject indicator;
        private static SpriteRenderer spriteRenderer;
        /// <summary>
        /// Fade level: reset to 1 on each hit and lowered each step while nothing is hit.
        /// </summary>
        private float alpha = 1f;
        private HUD hud;
        /// <summary>
        /// Reach of both capsule casts, and also the length of the offset where the backward cast
        /// starts.
        /// </summary>
        private const float maxDistance = 20f;

        /// <summary>
        /// Adds the component only when the toggle is on at startup. If it starts off, the toggle
        /// handler loads the sprite and adds the component later.
        /// </summary>
        internal static void DoSetup()
        {
            if (QLConfig.OOBIToggle.Value)
            {
                Texture2D spriteTexture = Addressables.LoadAssetAsync<Texture2D>("RoR2/Base/UI/texCrosshairCircleRemap.png").WaitForCompletion();
                Rect rect = new Rect(0, 0, spriteTexture.width, spriteTexture.height);
                // The pivot is at the sprite's centre, so the marker centres on the hit point.
                sprite = Sprite.Create(spriteTexture, rect, new Vector2(0.5f, 0.5f));
                LegacyResourcesAPI.Load<GameObject>("Prefabs/HUDSimple").AddComponent<OOBIndicator>();
                log.info($"OOBIndicator loaded");
            }
            QLConfig.OOBIToggle.SettingChanged += OOBIToggle_SettingChanged;
        }

        private static void OOBIToggle_SettingChanged(object sender, System.EventArgs e)
        {
            if (QLConfig.OOBIToggle.Value)
            {
                if (sprite == null) 
                {
                    Texture2D spriteTexture = Addressables.LoadAssetAsync<Texture2D>("RoR2/Base/UI/texCrosshairCircleRemap.png").WaitForCompletion();
                    Rect rect = new Rect(0, 0, spriteTexture.width, spriteTexture.height);
                    sprite = Sprite.Create(spriteTexture, rect, new Vector2(0.5f, 0.5f));
                }
                GameObject gameObject = LegacyResourcesAPI.Load<GameObject>("Prefabs/HUDSimple");
                // Keeps a second component from being added when the toggle is switched on again.
                if (!gameObject.GetComponent<OOBIndicator>()) 
                { 
                    gameObject.AddComponent<OOBIndicator>();
                }
                UnityEngine.Debug.Log("Enabled OoB Indicator");
            }
            else
            {
                // Disabling leaves the component in place; FixedUpdate checks the toggle itself
                // and hides the marker.
                UnityEngine.Debug.Log("Disabled OoB Indicator");
            }
        }

        void MakeIndicator()
        {

            indicator = new GameObject("OOBISprite");
            indicator.layer = LayerIndex.uiWorldSpace.intVal;
            spriteRenderer = indicator.AddComponent<SpriteRenderer>();
            spriteRenderer.sprite = sprite;
            spriteRenderer.size *= 0.01f;
        }

        private void Awake()
        {
            hud = GetComponent<HUD>();
        }

        void FixedUpdate()
        {
            // Runs only for a HUD that follows a master with local player authority and whose
            // health-bar source is alive; otherwise the marker is hidden.
            if (QLConfig.OOBIToggle.Value && hud.targetMaster?.localPlayerAuthority == true && hud.healthBar.source.alive)
            {
                if (!indicator)
                {
                    MakeIndicator();
                }

                CharacterBody body = hud.healthBar.source.body;
                CharacterMotor motor = body.characterMotor;

                Vector3 dir;
                if (motor)
                {
                    dir = motor.velocity;
                }
                else
                {
                    // Bodies without a CharacterMotor fall back to their rigidbody velocity.
                    dir = body.rigidbody.velocity;
                }
                dir.y /= 2.0f;//for a better angle curve and to prevent downwards obstructions from triggering
                dir = dir.normalized;

                Vector3 top = body.corePosition + (Vector3.up * 1.0f);
                Vector3 bot = body.corePosition + (Vector3.down * 1.0f);

                bool hitOne = false;
                RaycastHit hit;
                // Forward cast of a capsule spanning one unit above and below the core, along the
                // movement direction. A hit counts only if its collider has a MapZone.
                if (Physics.CapsuleCast(bot, top, 0.6f, dir, out hit, maxDistance, LayerIndex.collideWithCharacterHullOnly.mask | LayerIndex.pickups.mask, QueryTriggerInteraction.Collide))
                {
                    hitOne = hit.collider.GetComponent<MapZone>();
                }

                // The backward cast starts 20 units ahead and sweeps back toward the body. It can
                // reach faces the forward cast misses, since a capsule cast does not report
                // colliders it starts inside.
                Vector3 backTop = top + (dir * maxDistance);
                Vector3 backBot = bot + (dir * maxDistance);

                RaycastHit hitBack;
                if (Physics.CapsuleCast(backBot, backTop, 0.5f, -dir, out hitBack, maxDistance, LayerIndex.collideWithCharacterHullOnly.mask, QueryTriggerInteraction.Collide) && hitBack.collider.GetComponent<MapZone>())
                {
                    // maxDistance - hitBack.distance is the back hit's distance from the body, and
                    // the nearer hit wins. For example, a forward hit at 12 and a back hit 15 into
                    // its sweep (5 from the body) selects the back hit.
                    if ((!hitOne) || (hit.distance > (maxDistance - hitBack.distance)))
                    {
                        hitOne = true;
                        hit = hitBack;
                    }
                }

                if (hitOne)
                {
                    indicator.SetActive(true);
                    indicator.transform.position = hit.point;
                    // Rotates by the turn from the current forward to the hit normal, which leaves
                    // the marker's forward along the surface normal.
                    indicator.transform.Rotate(Quaternion.FromToRotation(indicator.transform.forward, hit.normal).eulerAngles, Space.World);
                    spriteRenderer.color = new Color(0.5f, 0.5f, 1f, alpha);

                    alpha = 1f;
                }
                else if (alpha > 0f)
                {
                    //set alpha
                    spriteRenderer.color = new Color(0.5f, 0.5f, 0.5f, alpha);
                    // At 0.015 per fixed step, a fade starting from 1 takes about 67 steps before
                    // the marker is hidden.
                    alpha -= 0.015f;
                }
                else
                {
                    indicator.SetActive(false);
                }
            }
            else if (indicator)
            {
                indicator.SetActive(false);
            }
        }
    }
}
