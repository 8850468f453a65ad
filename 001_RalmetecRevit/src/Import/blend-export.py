# DalriBex: writes the .blend that Blender opened as one GLB, for the add-in's converter.
# Run as: blender --background --factory-startup --disable-autoexec scene.blend --python export.py
#         --python-exit-code 2 -- out.glb [folder ...]
# Images missing from where the scene says they are, are looked for by file name in the folders,
# relinked and packed, so the GLB carries them. Notes go to stdout as lines starting "DalriBex:".
import os
import sys

import bpy


def main():
    args = sys.argv[sys.argv.index("--") + 1:] if "--" in sys.argv else []
    if not args:
        raise SystemExit("DalriBex: no output file was given")
    out, roots = args[0], args[1:]

    found = {}
    for root in roots:
        for folder, _, files in os.walk(root):
            for name in files:
                found.setdefault(name.lower(), os.path.join(folder, name))

    relinked = missing = 0
    for image in bpy.data.images:
        if image.source != 'FILE' or image.packed_file:
            continue
        path = bpy.path.abspath(image.filepath)
        if os.path.exists(path):
            continue
        hit = found.get(bpy.path.basename(image.filepath).lower())
        if hit:
            image.filepath = hit
            relinked += 1
        else:
            missing += 1
            print("DalriBex: image not found:", bpy.path.basename(image.filepath))
    try:
        bpy.ops.file.pack_all()
    except RuntimeError as e:
        print("DalriBex: not every image could be packed:", e)
    print(f"DalriBex: {relinked} images relinked, {missing} missing")

    bpy.ops.export_scene.gltf(filepath=out, export_format='GLB', use_selection=False, export_apply=True)
    print("DalriBex: wrote", out)


try:
    main()
except SystemExit:
    raise
except Exception as e:
    print("DalriBex: export failed:", e)
    sys.exit(2)
