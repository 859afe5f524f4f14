/*
 * Holds the fixed word pool that PasswordGenerator.GeneratePassphrase draws from. The list is
 * written as one verbatim string and split into an array once, when the class is first used. Each
 * passphrase word is chosen by a uniform random index into this array, so the strength of a
 * passphrase depends on the array's length.
 */
namespace Syvanix.SecureKey.Shared;

/// <summary>Lista de palabras para frases de paso: palabras inglesas comunes, en minúsculas y sin repetir.</summary>
internal static class PassphraseWords
{
    /// <summary>
    /// Splitting with a null separator array splits on any whitespace, including the line breaks
    /// inside the verbatim string. RemoveEmptyEntries drops the empty pieces left by the leading
    /// newline and by runs of spaces, so each element is exactly one word. A word containing
    /// whitespace would therefore become two entries. Each word adds log2(All.Length) bits to a
    /// passphrase, so five words give five times that. A repeated word would make that word more
    /// likely to be picked. The field is readonly, but its elements can still be assigned, and any
    /// write would change every later passphrase.
    /// </summary>
    internal static readonly string[] All = @"
able acid acorn actor adult advice aerial affair agent agree ahead aisle alarm album alert algae
alien alley allow almond aloft alpha altar amber ample anchor angel angle ankle answer antler anvil
apple april apron arbor arcade arch arena argue armor army aroma arrow artist ashore aspen asset
atlas atom attic audio august aunt autumn avenue avocado awake award axis bacon badge bagel baker
balcony ballad bamboo banana bandit banjo banner barley barn barrel basil basin basket batch bath
beach beacon beagle beam bean beard beaver bedrock beetle begin belt bench berry bicycle bike
binder birch bird biscuit bishop bison blade blanket blaze blend blimp blossom blue board boat
bobcat bonus book boot border bottle boulder bowl brain branch brave bread breeze brick bridge
brief bright brook broom brush bubble bucket buddy budget buffalo bugle bundle bunny burrow butter
button buzzer cabin cable cactus cadet cake calm camel camera camp canal candle candy canoe canvas
canyon capital captain caramel carbon cargo carpet carrot cart castle casual cattle cave cedar
celery cellar cement census cereal chair chalk channel chapel charm chart cheese cherry chess chest
chicken chimney chorus cider cinema circle citrus city civic clam clay clerk cliff climb clock
cloud clover clown coach coast cobalt cocoa coconut coffee coin comet comic compass copper coral
cotton couch cougar county cousin cover coyote crab cradle crane crater crayon cream creek cricket
crisp crow crown crystal cube cupcake curtain cushion cycle cypress daisy dance dawn deck delta
denim desert design desk dial diary diesel dinner dish dock doctor dollar dolphin domain donkey
door double dragon drama drawer dream dress drift drill drum duck dune dusk dust eagle early earth
easel east echo eclipse edge eight elbow elder elegant elephant elk ember emerald empire energy
engine equal errand escape essay ethics evening exact exit expert fabric falcon fame family fancy
farm fashion feather fence ferry festival fiber field fig finch finger fire fjord flag flame
flannel flash fleet flint flock flower flute foam focus forest fork fossil fountain fox frame fresh
frog frost fruit fudge galaxy gallon garage garden garlic gate gazelle gecko gem general giant
ginger giraffe glacier glass glider globe glove goat gold golf goose gorilla gospel gourd grain
granite grape graph grass gravel green grid grill grove guard guest guitar gull gust habit hammer
hamster handle harbor harp harvest hatch hawk hazel health heart hedge helmet herb hero heron
hickory hill hinge hobby hockey honey hood horizon horn horse hotel hound house humble hunter
hurdle husky hut iceberg icicle idea igloo image inch index ink inlet insect island ivory jacket
jaguar jam jar jasmine jazz jelly jersey jewel jigsaw jockey journal journey judge juice jumbo
jungle juniper jury kayak kernel kettle key kidney kind king kiosk kitchen kite kitten kiwi knee
knight knot koala label ladder lagoon lake lamb lamp lantern laptop large laser lasso latch lawn
layer leaf ledge lemon lens leopard letter lettuce level lever library light lilac lily limb lime
linen lion liquid lizard llama lobster locket lodge logic lotus lucky lumber lunar lunch lynx
magnet magpie mango manor maple marble march margin marina market marsh mask meadow medal melody
melon member mental menu mercy metal meteor method middle mild mill mineral mint mirror mitten
model modern molar moment monkey moon moose mosaic moss motor mountain mouse muffin mule museum
music mustard myth napkin narrow nation nature navy nectar needle nephew nest never nickel night
noble noodle north notch novel number nurse nutmeg oak oasis oatmeal object ocean octave octopus
office olive omega onion opal opera orange orbit orchard orchid organ ostrich otter outer oval oven
owl oxygen oyster pacific paddle pagoda palace palm panda panel panther paper parade parcel parrot
party pasta pastry patch path peach peanut pear pebble pelican pencil pepper perch piano pickle
picnic pigeon pillow pilot pine pioneer pirate pizza planet plaza plum pocket poem polar pond pony
poppy portal potato pottery prairie prism puffin pulse pumpkin puppet puzzle pyramid quail quarry
quartz queen quest quiet quill quilt quiver rabbit raccoon radar radio radish raft rain raisin
rally ranch raven razor recipe reef relay remedy rhino ribbon rice riddle ridge rifle river road
robin robot rocket rodeo roof rose rover royal ruby rudder rug ruler rustic saddle safari saga
salad salmon salt sample sandal satin saturn sauce sausage scale scarf school scout season seed
shadow shark shelf shell sheriff shield shore shovel shrimp signal silver simple siren sketch skill
sky slate sled slope smile snail snake snow soap soccer socket sofa solar soldier sonnet soup spark
sparrow spice spider spinach spiral sponge spoon spring sprout spruce squash squid stable stadium
stamp star statue steam steel stone storm stove straw stream street studio sugar summer summit
sunset swamp swan sweater symbol syrup table tablet taco talent tango tank tape target tavern
teapot temple tennis tent thistle thunder ticket tiger timber toast tomato tonic topaz torch
tornado tortoise towel tower tractor trail train tree trophy trout truck trumpet tulip tundra
tunnel turkey turtle tuxedo twig twin umbrella uncle union unit upper urban usual utmost vacuum
valley valve vanilla vapor velvet venus verse vessel veteran victory video village vine violet
violin visor vista vivid voice volcano voyage wafer wagon walnut walrus wander warm water wave
wealth weasel weaver wedge whale wheat wheel whisker whistle willow window winter wisdom wizard
wolf wonder wool world wreath yacht yard yarn year yellow yodel yogurt young zebra zenith zephyr
zero zigzag zinc zipper zone
".Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
}
