/*
 * Enum naming three workflow kinds: Site, List and ContentType.
 */
using System.Collections.Generic;

namespace My
{
    public enum WorkflowType { Site, List, ContentType }
}
