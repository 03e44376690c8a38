/*
 * Three-valued enum naming which part of an element a drag acts on.
 */
namespace SlideStudio
{
    enum DragPart { Move, In, Out }
}
