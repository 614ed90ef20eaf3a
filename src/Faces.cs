using UnityEngine;

namespace ChatPlus
{
    // The faces of the reaction picker, 5 columns by 2 rows. Their art is not part of this project:
    // each face is a blank placeholder sprite, made once and told apart by its name.
    internal static class Faces
    {
        internal const int Count = 10;
        private static Sprite[] sprites;

        internal static Sprite Get(int index)
        {
            if (sprites == null)
            {
                sprites = new Sprite[Count];
                for (int i = 0; i < Count; i++)
                {
                    sprites[i] = Sprite.Create(new Texture2D(32, 32), new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
                    sprites[i].name = "Face" + i;
                }
            }
            return sprites[index];
        }
    }
}
