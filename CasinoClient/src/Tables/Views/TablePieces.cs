/*
 * Keeps the cards, chip stacks and floating signs of one table in step with what a view declares
 * on each redraw, and eases them toward their targets every frame. A redraw is Begin, then any
 * number of Card, Chips and Sign calls keyed by strings the view chooses, then End. End destroys
 * pieces not named since Begin, blanks unnamed signs and plays one sound for any newly created
 * cards or stacks. Cards and stacks are created at the point given to Begin or Chips, so they
 * visibly travel to their spot.
 */
using System.Collections.Generic;
using System.Linq;
using Casino.Client.UI;
using Casino.Client.World;
using Casino.Client.World.Controls;
using UnityEngine;

namespace Casino.Client.Tables.Views
{
    /// <summary>Cards and stacks of chips on a table. A view only says what should be on the
    /// felt this frame - which cards, and how much is on which spot - and they slide there on
    /// their own, so nothing teleports; when new cards or chips appear a sound plays through
    /// <see cref="CasinoAudio"/>.</summary>
    public sealed class TablePieces : MonoBehaviour
    {
        private const float CardWidth = 0.13f, CardHeight = 0.18f;
        private const int ChipsPerColumn = 10;
        private const float SlideSharpness = 9f;

        private static readonly int BaseMap = Shader.PropertyToID("_BaseMap");
        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        private static readonly Quaternion FaceDown = Quaternion.Euler(0, 0, 180);

        /// <summary>
        /// Keyed by the view's own strings; reusing a key across redraws is what lets a piece move
        /// instead of being rebuilt.
        /// </summary>
        private readonly Dictionary<string, Piece> pieces = new Dictionary<string, Piece>();
        private readonly Dictionary<string, WorldSign> signs = new Dictionary<string, WorldSign>();
        private readonly HashSet<string> listedSigns = new HashSet<string>();
        /// <summary>
        /// Filled during End and cleared afterwards, since the dictionary cannot be changed while
        /// it is being enumerated.
        /// </summary>
        private readonly List<string> gone = new List<string>();

        private Vector3 source;
        private int newCards, newChips;

        public void Begin(Vector3 from)
        {
            source = from;
            newCards = newChips = 0;
            listedSigns.Clear();
            // Every piece starts unlisted, and those a view does not name again before End are
            // removed.
            foreach (var piece in pieces.Values) piece.Listed = false;
        }

        public void Card(string key, string code, Vector3 position, Quaternion facing, float size = 1)
        {
            var look = CasinoLook.Current;
            // Without a card material nothing is drawn, and an existing card under this key is
            // removed at End.
            if (look == null || look.CardMaterial == null) return;

            if (!pieces.TryGetValue(key, out var piece))
            {
                piece = new Piece { Body = NewCard(look) };
                piece.Body.SetPositionAndRotation(source, facing * FaceDown);
                // Size applies only to a new card; a later call with a different size keeps the
                // old scale.
                piece.Body.localScale = Vector3.one * size;
                pieces.Add(key, piece);
                newCards++;
            }

            // Only a real, changed code retextures the face; a null code keeps the old texture and
            // just turns the card over.
            if (piece.Content != code && code != null)
                SetTexture(piece.Body.GetChild(0).GetComponent<Renderer>(), look.Card(code));

            piece.Content = code;
            piece.Position = position;
            // FaceDown turns the card 180 degrees about z, so its back quad is on top.
            piece.Rotation = code != null ? facing : facing * FaceDown;
            piece.Listed = true;
        }

        /// <summary>Floating text the table's view places; it is blanked once it stops being listed.</summary>
        public void Sign(string key, string text, Vector3 position, float letterHeight)
        {
            if (!signs.TryGetValue(key, out var sign))
            {
                // The letter height is fixed when the sign is created.
                sign = WorldSign.Create(transform, letterHeight);
                signs.Add(key, sign);
            }

            listedSigns.Add(key);
            sign.transform.position = position;
            sign.Text = text;
        }

        /// <param name="from">Where the stack is dealt from the first time it is drawn (the bank,
        /// a winner's seat, or wherever it is being paid from) - an existing stack slides from
        /// where it already is.</param>
        public void Chips(string key, long amount, Vector3 position, Vector3 from)
        {
            var look = CasinoLook.Current;
            // Because this returns before the piece is listed, a zero or negative amount makes an
            // existing stack disappear at End.
            if (amount <= 0 || look == null || look.Chips.Length == 0) return;

            var wanted = amount.ToString();
            // A stack is rebuilt whenever its amount changes, and the new one starts where the old
            // one stood, so it slides on instead of jumping back to from.
            if (!pieces.TryGetValue(key, out var piece) || piece.Content != wanted)
            {
                var start = from;
                if (piece != null) { start = piece.Body.position; Destroy(piece.Body.gameObject); }

                piece = new Piece { Body = NewStack(look, amount), Content = wanted };
                piece.Body.position = start;
                pieces[key] = piece;
                newChips++;
            }

            piece.Position = position;
            piece.Rotation = Quaternion.identity;
            piece.Listed = true;
        }

        public void End(bool atOnce)
        {
            foreach (var (key, piece) in pieces)
            {
                if (!piece.Listed) { gone.Add(key); continue; }
                // Snapping puts pieces at their targets at once, as on a table's first draw.
                if (atOnce) piece.Body.SetPositionAndRotation(piece.Position, piece.Rotation);
            }

            foreach (var key in gone)
            {
                Destroy(pieces[key].Body.gameObject);
                pieces.Remove(key);
            }
            gone.Clear();

            // Signs are kept and blanked rather than destroyed, so a key that returns reuses its
            // object.
            foreach (var (key, sign) in signs)
                if (!listedSigns.Contains(key)) sign.Text = "";

            var look = CasinoLook.Current;
            // A snap is silent.
            if (atOnce || look == null) return;

            if (newCards > 0) CasinoAudio.PlayAt(look.CardSounds, transform.position);
            if (newChips > 0) CasinoAudio.PlayAt(look.ChipSounds, transform.position);
        }

        private void Update()
        {
            // Frame-rate independent easing: each frame covers a fixed share of the remaining
            // distance, about 14 percent at 60 frames a second (1 - e^-0.15).
            var t = 1 - Mathf.Exp(-SlideSharpness * Time.deltaTime);
            foreach (var piece in pieces.Values)
                piece.Body.SetPositionAndRotation(Vector3.Lerp(piece.Body.position, piece.Position, t),
                                                  Quaternion.Slerp(piece.Body.rotation, piece.Rotation, t));
        }

        // ----- pieces ---------------------------------------------------------

        /// <summary>A card is two quads back to back, a hair apart, so it reads from either side.</summary>
        private Transform NewCard(CasinoLook look)
        {
            var card = new GameObject("Card").transform;
            card.SetParent(transform, false);

            // Both sides start with the card back; child 0, the upper quad, is the face that Card
            // retextures.
            NewSide(card, look, look.CardBack, Quaternion.Euler(90, 0, 0), 0.001f);
            NewSide(card, look, look.CardBack, Quaternion.Euler(-90, 0, 0), -0.001f);
            return card;
        }

        private static void NewSide(Transform card, CasinoLook look, Texture texture, Quaternion rotation, float height)
        {
            var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            DestroyImmediate(quad.GetComponent<Collider>());
            quad.transform.SetParent(card, false);
            quad.transform.localPosition = new Vector3(0, height, 0);
            quad.transform.localRotation = rotation;
            quad.transform.localScale = new Vector3(CardWidth, CardHeight, 1);

            var renderer = quad.GetComponent<Renderer>();
            renderer.sharedMaterial = look.CardMaterial;
            SetTexture(renderer, texture);
        }

        /// <summary><see langword="null"/> color leaves whatever tint the shared material already
        /// uses instead of forcing one for all.</summary>
        public static void SetTexture(Renderer renderer, Texture texture, Color? color = null)
        {
            if (texture == null) return;

            // A fresh block replaces any earlier override on this renderer and leaves the shared
            // material itself untouched.
            var block = new MaterialPropertyBlock();
            block.SetTexture(BaseMap, texture);
            if (color.HasValue) block.SetColor(BaseColor, color.Value);
            renderer.SetPropertyBlock(block);
        }

        /// <summary>Columns of up to ten chips, two side by side and further pairs of columns
        /// behind them.</summary>
        private Transform NewStack(CasinoLook look, long amount)
        {
            var stack = new GameObject("Chips " + amount).transform;
            stack.SetParent(transform, false);

            var at = 0;
            foreach (var i in ChipStack(amount, look.Chips))
            {
                // Chip number at sits at height at % 10 in column at / 10; columns alternate left
                // and right, and each pair steps back 0.07875, so at 22 lands in column 2 at x 0,
                // height 0.028 and depth 0.07875.
                var column = at / ChipsPerColumn;
                var chip = Object.Instantiate(look.Chips[i].Prefab, stack);
                chip.transform.localPosition = new Vector3(column % 2 * CasinoLook.ChipWidth * 1.05f,
                    at % ChipsPerColumn * CasinoLook.ChipHeight,
                    column / 2 * CasinoLook.ChipWidth * 1.05f);
                at++;
            }
            return stack;
        }

        public static List<int> ChipStack(long amount, CasinoLook.Chip[] chips)
        {
            var stack = new List<int>();
            // Greedy in the array's order: each chip type is taken as often as it fits before
            // moving on, so chip values 100, 25 and 5 turn 235 into 100, 100, 25, 5, 5, and a
            // remainder below every value gets no chip.
            for (var i = 0; i < chips.Length; i++)
                while (amount >= chips[i].Value)
                {
                    stack.Add(i);
                    amount -= chips[i].Value;
                }
            return stack;
        }

        /// <summary>
        /// Body is the live object and Position and Rotation are its targets; Content is the card
        /// code or the amount as text, compared to detect changes, and Listed marks the piece as
        /// named in the current redraw.
        /// </summary>
        private sealed class Piece
        {
            public Transform Body;
            public Vector3 Position;
            public Quaternion Rotation;
            public string Content;
            public bool Listed;
        }
    }
}
